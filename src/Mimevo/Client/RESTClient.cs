/*
 * Sends one HTTP request to a configured endpoint with a configurable verb and returns the
 * response body as text, also building sensor frame objects from it.
 */
using System;
using System.IO;
using System.Net;
using SenseLib.DataFrames.Localization;
using SenseLib.DataFrames.PillDispenser;
using SenseLib.DataFrames.SleepSensor;
using SenseLib.DataFrames.Wristband;

namespace Mimevo.Client
{
    class RestClient
    {
        public string EndPoint { get; set; }
        public httpVerb HttpMethod { get; set; }
        public RestClient()
        {
            this.EndPoint = string.Empty;
            this.HttpMethod = httpVerb.GET;
        }

        /// <summary>
        /// The method name is the enum's ToString, so httpVerb.GET yields "GET". Any status other
        /// than 200 throws ApplicationException; GetResponse itself throws WebException for many
        /// error statuses before that check.
        /// </summary>
        public string makeRequest()
        {
            string strResponseValue = string.Empty;

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(this.EndPoint);
            request.Method = this.HttpMethod.ToString();

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                if (response.StatusCode != HttpStatusCode.OK)
                    throw new ApplicationException("error code: " + response.StatusCode.ToString());

                using (Stream stream = response.GetResponseStream())
                {
                    // Without a response stream the result is an empty string.
                    if (stream != null)
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            strResponseValue = reader.ReadToEnd();
                            
                            // The body is parsed into four frame types, but only the string is
                            // returned; the frames are not kept.
                            LocalizationFrame locationFrame = new LocalizationFrame(strResponseValue);
                            SleepSensorFrame sleepSensorFrame = new SleepSensorFrame(strResponseValue);
                            PillDispenserFrame pillDispenserFrame = new PillDispenserFrame(strResponseValue);
                            WristbandFrame wristbandFrame = new WristbandFrame(strResponseValue);
                        }
                }
            }

            return strResponseValue;
        }
    }
}
