/*
 * Plays the server against one client session at a time, sending opcodes and checking the replies
 * and the events the window would receive. The first test walks a control session through opcodes
 * 0 to 5 and 222 in order, and later steps rely on earlier ones: the station name sent with opcode
 * 1 reappears in the opcode 4 events. A local sensor web service answers the availability checks
 * for the REST sensors. The second test expects a failed data request to become an error event, to
 * stay stored on the client until it is cleared, to be written through a file-backed Logger, and
 * to leave the session still answering.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SenseLib.Utils;
using SenseLib.Utils.DataIO;
using Xunit;

namespace Mimevo.Tests
{
    public class ControlSessionTests
    {
        [Fact]
        public void ServerDrivesTheControlSessionThroughEveryOpcode()
        {
            // One service stands behind both the Localization and the PillDispenser addresses
            // below, because it reads and ignores the request lines, so the path after the port
            // does not change its reply.
            using (SensorWebService.SensorWebService localization = SensorWebServices.Start("room=kitchen"))
            using (Session control = new Session(SensorType.Kinect, Session.FreePort(), "", 0, null))
            {
                Assert.Equal("ServerConnected", control.NextEvent());

                // Opcode 0 is expected to return the client's clock as a serialized DateTime taken
                // within the last five seconds.
                control.Send(0);
                DateTime clock = Serialization.Deserialize<DateTime>(control.ReadMessage());
                Assert.InRange(clock, DateTime.Now.AddSeconds(-5), DateTime.Now);

                control.Send(1, "station-1");

                // Parameter slots follow SensorType order (0 Kinect, 1 Localization, 2
                // SleepSensor, 3 PillDispenser, 4 Wristband, 5 VoiceTracker), so pars[1] to
                // pars[3] are the REST sensors checked here.
                Dictionary<SensorType, int> devices = SensorUtils.SensorDictionary(1);
                devices[SensorType.Wristband] = 0;
                Dictionary<string, string>[] pars = Session.Parameters();
                pars[1]["Address"] = "127.0.0.1:" + localization.Port + "/location";
                // SleepSensor points at a different port from the running service, and the test
                // expects it to be reported unavailable.
                pars[2]["Address"] = "127.0.0.1:" + Session.FreePort() + "/sleep";
                pars[3]["Address"] = "127.0.0.1:" + localization.Port + "/pills";
                foreach (Dictionary<string, string> p in pars.Skip(1))
                    p["Frequency"] = "500";
                control.Send(2, devices, pars);
                Dictionary<SensorType, int> available = Serialization.Deserialize<Dictionary<SensorType, int>>(control.ReadMessage());
                // The expected values in sensor order are Kinect 1, Localization 1 (the service
                // answers), SleepSensor 0, PillDispenser 1 (the same service), Wristband 0 (asked
                // for with 0 devices) and VoiceTracker 1.
                Assert.Equal(new[] { 1, 1, 0, 1, 0, 1 }, available.OrderBy(d => d.Key).Select(d => d.Value));
                Assert.Equal("CheckDevicesStart", control.NextEvent());
                Assert.Equal("CheckDevicesEnd", control.NextEvent());

                Dictionary<SensorType, int> selected = SensorUtils.SensorDictionary(0);
                selected[SensorType.Kinect] = 1;
                selected[SensorType.Localization] = 1;
                // Opcode 3 is expected to store exactly this selection, Kinect and Localization
                // only, on the client.
                control.Send(3, selected);
                Assert.Equal("SelectedDevices", control.NextEvent());
                Assert.Equal(selected, control.Client.SelectedDevices);

                // Each opcode 4 should be answered with the byte 4 and one communicator event
                // carrying the port, the index and the station name. The parameters it sends are
                // expected to reach the client.
                control.Send(4, 7101, 0, pars);
                Assert.Equal(4, control.ReadByte());
                Assert.Equal("communicator,7101,0,station-1", control.NextEvent());
                Assert.Equal(pars[1]["Address"], control.Client.Parameters[1]["Address"]);
                control.Send(4, 7102, 1, pars);
                Assert.Equal(4, control.ReadByte());
                Assert.Equal("communicator,7102,1,station-1", control.NextEvent());
                // all_communicators is expected only after the second call, the one with index 1.
                Assert.Equal("all_communicators", control.NextEvent());

                // The single byte that opcode 5 returns is only checked to lie within 0 to 100.
                control.Send(5);
                Assert.InRange(control.ReadByte(), 0, 100);

                // Opcode 222 is echoed back before the close event that ends the walk.
                control.Send(222);
                Assert.Equal(222, control.ReadByte());
                Assert.Equal("close", control.NextEvent());
            }
        }

        [Fact]
        public void FailedOpIsReportedAndLoggedAndTheSessionGoesOn()
        {
            string logPath = Path.GetTempFileName();
            // With capacity 50 and memoryOnly false, each Add is also appended to the temp file
            // that is read back at the end.
            Logger windowLog = new Logger(50, logPath, false);

            using (Session data = new Session(SensorType.Localization, -1, "station-1", 0, Session.Parameters()))
            {
                Assert.Equal("ServerConnected", data.NextEvent());

                // Frames asked for before the sensor was initialized.
                data.Send(172);
                // 172 is 171 plus Localization's number 1, which is a frame request. It is sent
                // without the initialize opcode 152, and the test expects an error event instead
                // of a frame.
                string error = data.NextEvent();
                Assert.StartsWith("error,", error);

                // What the window does with an "error" event.
                string[] errors = data.Client.GetErrors();
                Assert.Single(errors);
                // The stored error must contain the event text that follows the "error," prefix.
                Assert.Contains(error.Substring("error,".Length), errors[0]);
                foreach (string err in errors)
                    windowLog.Add("(Localization_0)\r\n" + err);
                // After clearing, GetErrors is expected to give null, not an empty array.
                data.Client.ClearErrors();
                Assert.Null(data.Client.GetErrors());

                // If opcode 0 still gets an answer, the failed request did not end the session.
                data.Send(0);
                Serialization.Deserialize<DateTime>(data.ReadMessage());

                // The server goes away: the session ends.
                data.Dispose();
                // Disposing should show up first as an error event and then as close. Both events
                // are read after Dispose.
                Assert.StartsWith("error,", data.NextEvent());
                Assert.Equal("close", data.NextEvent());
            }

            // Close disposes the writer, so the file can be read back, and any Add after it throws
            // ObjectDisposedException.
            windowLog.Close();
            Assert.Contains("(Localization_0)", File.ReadAllText(logPath));
            Assert.Throws<ObjectDisposedException>(() => windowLog.Add("after close"));
            File.Delete(logPath);
        }
    }
}
