/*
 * Tests the client's data sessions the way the server drives them. Each test opens a session for
 * one sensor, sends the initialize opcode (151 plus the SensorType number) and then asks for
 * frames with 171 plus that number. It decodes each returned byte array with the client's own
 * sensor object. Every frame request also checks that the client's frame and byte counters
 * advanced, and the pause test expects opcode 200 to reset them. The REST sensors are fed by a
 * local web service that serves two readings in order. Kinect frames are compared with those of a
 * device initialized to match the session's parameters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Mimevo.Client;
using SenseLib.Acquisition.Kinect;
using SenseLib.DataFrames.Kinect;
using SenseLib.Utils;
using Xunit;

namespace Mimevo.Tests
{
    public class DataClientTests
    {
        /// <summary>
        /// A data client as the window creates it for an announced sensor, connected to by the server.
        /// </summary>
        private static Session DataClient(SensorType type, Dictionary<string, string>[] pars)
        {
            Session data = new Session(type, -1, "station-1", 0, pars);
            // Every data session must first report ServerConnected, and callers get the session
            // with that event already consumed.
            Assert.Equal("ServerConnected", data.NextEvent());
            return data;
        }

        /// <summary>
        /// Asks for the next frame, as the server does, and checks that it was counted.
        /// </summary>
        private static byte[] NextFrame(Session data, SensorType type, string frameEvent)
        {
            // Reading the counters before the request lets the check hold whatever earlier frames
            // added.
            int frames = data.Client.SensorFrameCounter, bytes = data.Client.SensorFrameSizeCounter;
            // This is the frame request, 171 plus the SensorType number: 172 for Localization and
            // 176 for VoiceTracker.
            data.Send((byte)(171 + (int)type));
            byte[] frame = data.ReadMessage();
            Assert.Equal(frameEvent, data.NextEvent());
            Assert.Equal(frames + 1, data.Client.SensorFrameCounter);
            // The byte counter grows by the Int32 length prefix plus the payload, as in
            // Serialization.PackageMessage, so a 1000-byte frame adds 1004.
            Assert.Equal(bytes + sizeof(int) + frame.Length, data.Client.SensorFrameSizeCounter);
            return frame;
        }

        private static Dictionary<string, string>[] KinectParameters(string colorScale, string grayScale,
            string colorCompress, string grayCompress)
        {
            // Only Kinect's slot 0 changes. The values are percentages given as strings, so
            // ColorScale "50" pairs with the 0.5f scale used for the comparison device below.
            Dictionary<string, string>[] pars = Session.Parameters();
            pars[0]["ColorScale"] = colorScale;
            pars[0]["GrayScale"] = grayScale;
            pars[0]["ColorCompress"] = colorCompress;
            pars[0]["GrayCompress"] = grayCompress;
            return pars;
        }

        private static string Output(ClientCommunication client, SensorType type, byte[] frame)
        {
            // Use this only for the four web sensors, because any other type, Kinect and
            // VoiceTracker included, falls into the Wristband branch.
            switch (type)
            {
                case SensorType.Localization:
                    return client.localizationSensor.BytesToFrame(frame).LocalizationOutput;
                case SensorType.SleepSensor:
                    return client.sleepSensorSensor.BytesToFrame(frame).SleepSensorOutput;
                case SensorType.PillDispenser:
                    return client.pillDispenserSensor.BytesToFrame(frame).PillDispenserOutput;
                default:
                    return client.wristbandSensor.BytesToFrame(frame).WristbandOutput;
            }
        }

        [Theory]
        [InlineData(SensorType.Localization, "localizationFrame")]
        [InlineData(SensorType.SleepSensor, "sleepSensorFrame")]
        [InlineData(SensorType.PillDispenser, "pillDispenserFrame")]
        [InlineData(SensorType.Wristband, "wristbandFrame")]
        public void RestSensorDeliversTheReadingsItsWebServiceServes(SensorType type, string frameEvent)
        {
            // The service answers the first GET with first and every later GET with second, so the
            // reading should change exactly once.
            string first = type + " reading 1", second = type + " reading 2";
            using (SensorWebService.SensorWebService service = SensorWebServices.Start(first, second))
            {
                Dictionary<string, string>[] pars = Session.Parameters();
                // The slot index equals the SensorType number, so only the sensor under test gets
                // this service's address.
                pars[(int)type]["Address"] = "127.0.0.1:" + service.Port + "/" + type;
                pars[(int)type]["Frequency"] = "400";

                using (Session data = DataClient(type, pars))
                {
                    // This initializes the sensor with 151 plus the SensorType number.
                    data.Send((byte)(151 + (int)type));

                    List<string> outputs = new List<string>();
                    Stopwatch clock = Stopwatch.StartNew();
                    // Frames are asked for every 20 ms until second appears. The 20-second limit
                    // makes a dead service fail the assertion instead of hanging the test.
                    while (!outputs.Contains(second) && clock.Elapsed < TimeSpan.FromSeconds(20))
                    {
                        outputs.Add(Output(data.Client, type, NextFrame(data, type, frameEvent)));
                        Thread.Sleep(20);
                    }

                    // Null outputs come from frames taken before any reading arrived. Once repeats
                    // are folded, the rest must be first and then second, with nothing else.
                    Assert.Equal(new[] { first, second }, outputs.Where(o => o != null).Distinct());
                }
            }
        }

        [Fact]
        public void KinectAndVoiceTrackerClientsDeliverFrames()
        {
            // The colour image is scaled to 50 and compressed at 80, and the gray images are
            // scaled to 100 with no compression.
            using (Session kinect = DataClient(SensorType.Kinect, KinectParameters("50", "100", "80", "0")))
            {
                kinect.Send(151, new KinectSelection(true));
                byte[] bytes = NextFrame(kinect, SensorType.Kinect, "kinectFrame");
                KinectFrame frame = kinect.Client.kinectSensor.BytesToFrame(bytes);

                KinectSenseLib device = new KinectSenseLib();
                // The settings match the session's parameters (50 → 0.5f, 100 → 1.0f, 80, 0), and
                // the test expects this device to produce the same images and joints as the frame
                // that crossed the session.
                device.InitializeSensor(new KinectSelection(true), 0.5f, 1.0f, 80, 0);
                KinectFrame produced = device.GetFrame();

                // 960 × 540 is the expected colour size at scale 50.
                Assert.Equal(960, frame.WidthColor);
                Assert.Equal(540, frame.HeightColor);
                Assert.Equal(produced.ColorImage, frame.ColorImage);
                Assert.Equal(produced.DepthImage, frame.DepthImage);
                Assert.Equal(produced.Persons[0].JointsColor, frame.Persons[0].JointsColor);
                // The colour image travelled compressed.
                Assert.True(bytes.Length < frame.ColorImage.Length);
            }

            using (Session voice = DataClient(SensorType.VoiceTracker, Session.Parameters()))
            {
                // VoiceTracker is 5, so 156 initializes it. Two frames are taken to show that
                // frames keep coming after the first.
                voice.Send(156);
                for (int i = 0; i < 2; i++)
                {
                    byte[] bytes = NextFrame(voice, SensorType.VoiceTracker, "voiceTrackerFrame");
                    Assert.StartsWith("Voice tracked at ", voice.Client.voiceTrackerSensor.BytesToFrame(bytes).VoiceTrackerSensorOutput);
                }
            }
        }

        [Fact]
        public void PauseResetsTheCountersAndResumeLetsFramesFlowAgain()
        {
            // Scale 10 with no compression: at scale 50 the width was 960, so scale 10 gives the
            // 192 checked after resume.
            using (Session kinect = DataClient(SensorType.Kinect, KinectParameters("10", "10", "0", "0")))
            {
                kinect.Send(151, new KinectSelection(true));
                NextFrame(kinect, SensorType.Kinect, "kinectFrame");

                // Opcode 200 is expected to raise pause and to reset both counters to zero.
                kinect.Send(200);
                Assert.Equal("pause", kinect.NextEvent());
                Assert.Equal(0, kinect.Client.SensorFrameCounter);
                Assert.Equal(0, kinect.Client.SensorFrameSizeCounter);

                // After resume, NextFrame's counter checks start again from zero, so the first
                // frame brings the count to 1.
                kinect.Send(201);
                Assert.Equal("resume", kinect.NextEvent());
                for (int i = 0; i < 2; i++)
                    Assert.Equal(192, kinect.Client.kinectSensor.BytesToFrame(NextFrame(kinect, SensorType.Kinect, "kinectFrame")).WidthColor);
            }
        }
    }
}
