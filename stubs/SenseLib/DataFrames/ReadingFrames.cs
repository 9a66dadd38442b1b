// SenseLib replacement (stubs/): the maker's library cannot be had; the frames of the sensors whose
// reading is text, written from what ClientCommunication, RestClient and MainWindow call.
using System;
using SenseLib.DataFrames;

namespace SenseLib.DataFrames
{
    /// <summary>
    /// A frame holding one reading of a sensor; the reading is null before the sensor gave one.
    /// </summary>
    [Serializable]
    public abstract class ReadingFrame
    {
        protected string reading;

        protected ReadingFrame(string reading)
        {
            this.reading = reading;
        }

        public void DisposeFrame()
        {
            this.reading = null;
        }
    }
}

namespace SenseLib.DataFrames.Localization
{
    [Serializable]
    public class LocalizationFrame : ReadingFrame
    {
        public LocalizationFrame(string reading) : base(reading) { }

        public string LocalizationOutput { get { return this.reading; } }
    }
}

namespace SenseLib.DataFrames.SleepSensor
{
    [Serializable]
    public class SleepSensorFrame : ReadingFrame
    {
        public SleepSensorFrame(string reading) : base(reading) { }

        public string SleepSensorOutput { get { return this.reading; } }
    }
}

namespace SenseLib.DataFrames.PillDispenser
{
    [Serializable]
    public class PillDispenserFrame : ReadingFrame
    {
        public PillDispenserFrame(string reading) : base(reading) { }

        public string PillDispenserOutput { get { return this.reading; } }
    }
}

namespace SenseLib.DataFrames.Wristband
{
    [Serializable]
    public class WristbandFrame : ReadingFrame
    {
        public WristbandFrame(string reading) : base(reading) { }

        public string WristbandOutput { get { return this.reading; } }
    }
}

namespace SenseLib.DataFrames.VoiceTracker
{
    [Serializable]
    public class VoiceTrackerFrame : ReadingFrame
    {
        public VoiceTrackerFrame(string reading) : base(reading) { }

        public string VoiceTrackerSensorOutput { get { return this.reading; } }
    }
}
