// SenseLib replacement (stubs/): the maker's library cannot be had. The voice tracker is a device;
// this is a plain stand-in for it, always plugged in, giving a frame that tells when it was taken.
using System;
using SenseLib.DataFrames.VoiceTracker;
using SenseLib.Utils.DataIO;

namespace SenseLib.Acquisition.VoiceTracker
{
    public class VoiceTrackerSenseLib
    {
        private bool isInitialized;

        /// <summary>
        /// "1" when the device is present: the stand-in device always is.
        /// </summary>
        public string IsSensorAvailable(int msTimeout)
        {
            return "1";
        }

        public void InitializeSensor()
        {
            this.isInitialized = true;
        }

        public VoiceTrackerFrame GetFrame()
        {
            if (!this.isInitialized)
                throw new InvalidOperationException("The voice tracker is not initialized.");

            return new VoiceTrackerFrame("Voice tracked at " + DateTime.Now.ToString("HH:mm:ss.fff"));
        }

        public byte[] FrameToBytes(VoiceTrackerFrame frame)
        {
            return Serialization.Serialize(frame);
        }

        public VoiceTrackerFrame BytesToFrame(byte[] bytes)
        {
            return Serialization.Deserialize<VoiceTrackerFrame>(bytes);
        }

        public void DisposeVoiceTrackerSenseLib()
        {
            this.isInitialized = false;
        }
    }
}
