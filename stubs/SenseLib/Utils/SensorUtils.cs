// SenseLib replacement (stubs/): the maker's library cannot be had; written from what ClientCommunication
// and MainWindow call.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SenseLib.Utils
{
    /// <summary>
    /// Sensor types in the order the server numbers them (0..5).
    /// </summary>
    public enum SensorType
    {
        Kinect, Localization, SleepSensor, PillDispenser, Wristband, VoiceTracker
    }

    public static class SensorUtils
    {
        /// <summary>
        /// A dictionary with every sensor type set to value.
        /// </summary>
        public static Dictionary<SensorType, int> SensorDictionary(int value)
        {
            Dictionary<SensorType, int> dict = new Dictionary<SensorType, int>();
            foreach (SensorType type in Enum.GetValues(typeof(SensorType)))
                dict[type] = value;

            return dict;
        }

        /// <summary>
        /// How many devices the dictionary selects; two clients may share a type.
        /// </summary>
        public static int SensorDictionaryCount(Dictionary<SensorType, int> dict)
        {
            return dict.Values.Sum();
        }
    }
}
