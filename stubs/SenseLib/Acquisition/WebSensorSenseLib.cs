// SenseLib replacement (stubs/): the maker's library cannot be had. The Localization, SleepSensor,
// PillDispenser and Wristband sensors are web services; these classes poll them over HTTPS, written
// from what ClientCommunication and MainWindow call.
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using SenseLib.DataFrames;
using SenseLib.DataFrames.Localization;
using SenseLib.DataFrames.PillDispenser;
using SenseLib.DataFrames.SleepSensor;
using SenseLib.DataFrames.Wristband;
using SenseLib.Utils.DataIO;

namespace SenseLib.Acquisition
{
    /// <summary>
    /// A sensor behind a web service: once initialized it GETs the link every period and keeps the
    /// newest reading, which GetFrame returns as a frame.
    /// </summary>
    public abstract class WebSensorSenseLib<TFrame> where TFrame : ReadingFrame
    {
        /// <summary>
        /// HttpWebRequest's own default timeout, used while polling.
        /// </summary>
        private const int PollTimeoutMs = 100000;

        private readonly Func<string, TFrame> createFrame;
        private string link;
        private int periodMs;
        private volatile string newestReading;
        private CancellationTokenSource polling;

        protected WebSensorSenseLib(Func<string, TFrame> createFrame)
        {
            this.createFrame = createFrame;
        }

        public void UpdateConnectionLink(string link)
        {
            this.link = link;
        }

        public void UpdateConnectionPeriod(int periodMs)
        {
            this.periodMs = periodMs;
        }

        /// <summary>
        /// Whether a GET on the link answers 200 within the timeout.
        /// </summary>
        public bool IsSensorAvailable(int msTimeout)
        {
            try
            {
                this.Get(msTimeout);
                return true;
            }
            catch (WebException)
            {
                return false;
            }
        }

        public void InitializeSensor()
        {
            this.CloseSensor();

            CancellationTokenSource polling = new CancellationTokenSource();
            this.polling = polling;

            Task.Run(() =>
            {
                do
                {
                    try
                    {
                        this.newestReading = this.Get(PollTimeoutMs);
                    }
                    catch (WebException) { }
                }
                while (!polling.Token.WaitHandle.WaitOne(this.periodMs));
            });
        }

        public void CloseSensor()
        {
            this.polling?.Cancel();
            this.polling = null;
        }

        public TFrame GetFrame()
        {
            return this.createFrame(this.newestReading);
        }

        public byte[] FrameToBytes(TFrame frame)
        {
            return Serialization.Serialize(frame);
        }

        public TFrame BytesToFrame(byte[] bytes)
        {
            return Serialization.Deserialize<TFrame>(bytes);
        }

        protected void DisposeSenseLib()
        {
            this.CloseSensor();
            this.newestReading = null;
        }

        private string Get(int msTimeout)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(this.link);
            request.Timeout = msTimeout;

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                if (response.StatusCode != HttpStatusCode.OK)
                    throw new WebException("status " + response.StatusCode);

                return reader.ReadToEnd();
            }
        }
    }
}

namespace SenseLib.Acquisition.Localization
{
    public class LocalizationSenseLib : WebSensorSenseLib<LocalizationFrame>
    {
        public LocalizationSenseLib() : base(reading => new LocalizationFrame(reading)) { }

        public void DisposeLocalizationSenseLib()
        {
            this.DisposeSenseLib();
        }
    }
}

namespace SenseLib.Acquisition.SleepSensor
{
    public class SleepSensorSenseLib : WebSensorSenseLib<SleepSensorFrame>
    {
        public SleepSensorSenseLib() : base(reading => new SleepSensorFrame(reading)) { }

        public void DisposeSleepSensorSenseLib()
        {
            this.DisposeSenseLib();
        }
    }
}

namespace SenseLib.Acquisition.PillDispenser
{
    public class PillDispenserSenseLib : WebSensorSenseLib<PillDispenserFrame>
    {
        public PillDispenserSenseLib() : base(reading => new PillDispenserFrame(reading)) { }

        public void DisposePillDispenserSenseLib()
        {
            this.DisposeSenseLib();
        }
    }
}

namespace SenseLib.Acquisition.Wristband
{
    public class WristbandSenseLib : WebSensorSenseLib<WristbandFrame>
    {
        public WristbandSenseLib() : base(reading => new WristbandFrame(reading)) { }

        public void DisposeWristbandSenseLib()
        {
            this.DisposeSenseLib();
        }
    }
}
