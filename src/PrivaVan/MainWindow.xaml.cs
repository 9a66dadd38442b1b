/*
 * Drives a WPF monitoring window from the messages of one listening client, each delivered as a
 * PropertyChanged event whose property name holds a keyword prefix and comma-separated arguments.
 * Control messages report device checks and selections, create one data client per 'communicator'
 * message, and start a one-second display timer on 'all_communicators'. The data clients then
 * raise frame, pause, resume, close and error events, and each is handled in a thread-pool task.
 * The timer prints per-sensor frame and byte counts and resets them, and frame events decode and
 * show the data of the sensor whose tab is open. When every data client has sent 'close', the
 * list, counters and flags are reset for a new session; that shared state is guarded by myLock,
 * and UI updates from the handlers are queued to the dispatcher.
 */
using Mimevo.Client;
using SenseLib.DataFrames.Kinect;
using SenseLib.DataFrames.Localization;
using SenseLib.DataFrames.PillDispenser;
using SenseLib.DataFrames.SleepSensor;
using SenseLib.DataFrames.VoiceTracker;
using SenseLib.DataFrames.Wristband;
using SenseLib.Utils;
using SenseLib.Utils.DataIO;
using SenseLib.Utils.FrameOperations;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Convert = SenseLib.Utils.FrameOperations.Convert;
using Transform = SenseLib.Utils.FrameOperations.Transform;

namespace PrivaVan
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Private Members

        /// <summary>
        /// Receives the server's control messages; its 'close' event detaches this window's handler
        /// and sets the field to null.
        /// </summary>
        private ClientCommunication communicator;
        /// <summary>
        /// Per-sensor data clients in creation order; an item's index equals its ClientID, because
        /// counterClient starts at 0, serves as both, and is reset together with Clear.
        /// </summary>
        private List<ClientCommunication> comServers;
        /// <summary>
        /// Guards comServers, the counters and the started flags, which the control handler, the
        /// timer and the pool tasks all read or change.
        /// </summary>
        private readonly object myLock = new object();
        /// <summary>
        /// Maps each data client's ClientID to whether a frame event has arrived from it; a key is
        /// added when the client is created, and the whole map is cleared on teardown.
        /// </summary>
        private Dictionary<int, bool> ClientsStarted = new Dictionary<int, bool>();
        /// <summary>
        /// Set once every entry of ClientsStarted is true, so 'Acquisition started' is printed once
        /// per session; reset on teardown.
        /// </summary>
        private bool AllClientsStarted = false;
        /// <summary>
        /// Next ClientID and next index in comServers; e.g. after three 'communicator' messages it
        /// is 3 and the clients hold IDs 0, 1 and 2.
        /// </summary>
        private int counterClient = 0;
        /// <summary>
        /// Counts 'close' events since the last teardown, not distinct clients; teardown runs when
        /// the count reaches comServers.Count.
        /// </summary>
        private int counterCloseComServers = 0;
        private Logger errorLog;
        /// <summary>
        /// Created in Loaded but started only by 'all_communicators' or a 'resume' event; ticks on
        /// the UI thread.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer fpsTimer;

        #endregion //Private Members

        #region Public Methods
        public MainWindow()
        {
            this.InitializeComponent();
            // Client setup waits for Loaded, so no handler can run before the window's controls
            // exist.
            this.Loaded += MainWindow_Loaded;
        }

        #endregion //Public Methods

        #region Private Methods

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Created before any client so error events can be written to the log file.
            errorLog = new Logger(50, "Errors.txt", false);

            // The empty address, zero ID and null parameters make this the control client rather
            // than a sensor data client.
            communicator = new ClientCommunication(SensorType.Kinect, 7001, 6001, "", 0, null);
            // The handler is attached before BeginListening so a message arriving at once still
            // reaches it.
            communicator.PropertyChanged += this.communicatorEvents;
            communicator.BeginListening();

            comServers = new List<ClientCommunication>();

            tbxInfo.Text = " > Waiting for Server connection...\r\n";

            // A 1000 ms interval makes each tick show the counts gathered over one second, because
            // the tick handler resets them after display.
            fpsTimer = new System.Windows.Threading.DispatcherTimer(
                                            System.Windows.Threading.DispatcherPriority.Render);
            fpsTimer.Interval = TimeSpan.FromMilliseconds(1000);
            fpsTimer.Tick += this.FpsTimer_Tick;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            errorLog.Close();
        }

        //Subscribers

        private void communicatorEvents(object sender, PropertyChangedEventArgs e)
        {
            // The first prefix that matches picks the branch. The whole handler runs under myLock,
            // while text box updates are only queued to the dispatcher and run later on the UI
            // thread.
            lock (myLock)
            {
                if (e.PropertyName.StartsWith("ServerConnected"))
                {
                    Application.Current.Dispatcher.BeginInvoke(
                        new Action(() => tbxInfo.AppendText(" > Server connected.\r\n")));
                }
                else if (e.PropertyName.StartsWith("CheckDevicesStart"))
                {
                    Application.Current.Dispatcher.BeginInvoke(
                        new Action(() => tbxInfo.AppendText(" > Server requested to check available devices...\r\n")));
                }
                else if (e.PropertyName.StartsWith("CheckDevicesEnd"))
                {
                    // The queued action reads AvailableDevices from the sender when it runs on the
                    // UI thread, not when the event fired, and prints one line per sensor type.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        tbxInfo.AppendText("Kinect: \t\t" + ((ClientCommunication)sender).AvailableDevices[SensorType.Kinect].ToString() + "\r\n");
                        tbxInfo.AppendText("Localization: \t\t" + ((ClientCommunication)sender).AvailableDevices[SensorType.Localization].ToString() + "\r\n");
                        tbxInfo.AppendText("SleepSensor: \t\t" + ((ClientCommunication)sender).AvailableDevices[SensorType.SleepSensor].ToString() + "\r\n");
                        tbxInfo.AppendText("PillDispenser: \t\t" + ((ClientCommunication)sender).AvailableDevices[SensorType.PillDispenser].ToString() + "\r\n");
                        tbxInfo.AppendText("Wristband: \t\t" + ((ClientCommunication)sender).AvailableDevices[SensorType.Wristband].ToString() + "\r\n");
                        tbxInfo.AppendText("VoiceTracker: \t\t" + ((ClientCommunication)sender).AvailableDevices[SensorType.VoiceTracker].ToString() + "\r\n");
                        tbxInfo.ScrollToEnd();
                    }));
                }
                else if (e.PropertyName.StartsWith("SelectedDevices"))
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(
                        () =>
                        {
                            // SensorUtils.SensorDictionaryCount gives the number in the header
                            // line; the six lines below list each type's value.
                            int nSelectedDevices = SensorUtils.SensorDictionaryCount(((ClientCommunication)sender).SelectedDevices);
                            tbxInfo.AppendText(" > Selected devices from Server (" + nSelectedDevices + "):\r\n");
                            tbxInfo.AppendText("Kinect: \t\t" + ((ClientCommunication)sender).SelectedDevices[SensorType.Kinect].ToString() + "\r\n");
                            tbxInfo.AppendText("Localization: \t\t" + ((ClientCommunication)sender).SelectedDevices[SensorType.Localization].ToString() + "\r\n");
                            tbxInfo.AppendText("SleepSensor: \t\t" + ((ClientCommunication)sender).SelectedDevices[SensorType.SleepSensor].ToString() + "\r\n");
                            tbxInfo.AppendText("PillDispenser: \t\t" + ((ClientCommunication)sender).SelectedDevices[SensorType.PillDispenser].ToString() + "\r\n");
                            tbxInfo.AppendText("Wristband: \t\t" + ((ClientCommunication)sender).SelectedDevices[SensorType.Wristband].ToString() + "\r\n");
                            tbxInfo.AppendText("VoiceTracker: \t\t" + ((ClientCommunication)sender).SelectedDevices[SensorType.VoiceTracker].ToString() + "\r\n");
                            tbxInfo.ScrollToEnd();
                        }));
                }
                else if (e.PropertyName.StartsWith("communicator"))
                {
                    // Message form is 'communicator,<port>,<sensor ID>,<address>'; e.g.
                    // 'communicator,7010,2,host' gives nPort 7010, sensorID 2 and ip 'host'.
                    // int.Parse throws on a non-numeric field, which leaves the handler before
                    // anything is added.
                    var parameters = ((ClientCommunication)sender).Parameters;
                    string[] args = e.PropertyName.Split(',');
                    int nPort = int.Parse(args[1]);
                    int sensorID = int.Parse(args[2]);
                    string ip = args[3];

                    // The new client gets the control client's Parameters, ClientID equal to
                    // counterClient, and the announced port and address; (SensorType)sensorID
                    // casts the number directly, so the ID must match the enum's numeric values.
                    comServers.Add(new ClientCommunication((SensorType)sensorID, nPort, -1, ip, counterClient, parameters));
                    // comServers[counterClient] is the item just added, since the list length
                    // equals counterClient before the add; the handler is attached before
                    // listening starts.
                    comServers[counterClient].PropertyChanged += this.comEvents;
                    comServers[counterClient].BeginListening();

                    //Aux dictionary for AllClientsStarted add value
                    ClientsStarted.Add(counterClient, false);

                    counterClient++;
                }
                else if (e.PropertyName.StartsWith("all_communicators"))
                {
                    // Starts the per-second display for every data client created so far.
                    fpsTimer.Start();

                    Application.Current.Dispatcher.BeginInvoke(new Action(
                        () => tbxInfo.AppendText(" > Initializing acquisition...\r\n")));
                }
                else if (e.PropertyName.StartsWith("close"))
                {
                    // Detaching and dropping the control client ends its messages to this window;
                    // the data clients in comServers are not touched here.
                    communicator.PropertyChanged -= this.communicatorEvents;
                    communicator = null;
                }
                else if (e.PropertyName.StartsWith("error"))
                {
                    // Message form is 'error,<text>'; only args[1] is shown, so text after a
                    // further comma is not displayed.
                    string[] args = e.PropertyName.Split(',');

                    Application.Current.Dispatcher.BeginInvoke(
                        new Action(() => tbxInfo.AppendText(" > *** Error: " + args[1] + " ***\r\n")));

                    //Log to file
                    string[] Errors = communicator.GetErrors();
                    // Errors come from the communicator field, not the sender; a null result means
                    // nothing is logged or cleared.
                    if (Errors != null)
                    {
                        foreach (string err in Errors)
                        {
                            // A failing log write is reported in the text box instead, and the
                            // loop goes on with the next error.
                            try
                            {
                                errorLog.Add("(" + "Communicator" + ")\r\n" + err);
                            }
                            catch (Exception)
                            {
                                Application.Current.Dispatcher.BeginInvoke(
                                    new Action(() => tbxInfo.AppendText(" > *** Error: " + "Failed to log the following error...\r\n" + err + "\r\n")));
                            }
                        }
                        // Cleared after every error was attempted, so the same errors are not
                        // logged again on the next error event.
                        communicator.ClearErrors();
                    }
                }
            }
        }
        
        //FPS timer
        private void FpsTimer_Tick(object sender, EventArgs e)
        {
            // The list is changed under myLock by the event handlers.
            lock (myLock)
            {
                //Display acquisition frames per seconds
                for (int i = 0; i < comServers.Count; i++)
                {
                    // Runs on the UI thread, so labels are set directly. Each client updates the
                    // label pair for its type; if two clients share a type, the later one in the
                    // list overwrites the earlier.
                    if (comServers[i].sensorType == SensorType.Kinect)
                    {
                        // '{0:00.0}' pads to two integer digits and one decimal, e.g. 7 shows as
                        // '07.0' and 29.97 as '30.0'.
                        lblKinectFPS.Content = "FPS: " + String.Format("{0:00.0}", comServers[i].SensorFrameCounter);
                        // '{0:#,#}' adds group separators and Replace turns commas into dots, e.g.
                        // 12345 becomes '12,345' then '12.345' where the culture groups with
                        // commas; a count of 0 gives an empty string.
                        lblKinectBPS.Content = "B/s: " + String.Format("{0:#,#}",
                                                            comServers[i].SensorFrameSizeCounter).Replace(',', '.');
                    }
                    else if (comServers[i].sensorType == SensorType.Localization)
                    {
                        lblLocalizationFPS.Content = "FPS: " + String.Format("{0:00.0}", comServers[i].SensorFrameCounter);
                        lblLocalizationBPS.Content = "B/s: " + String.Format("{0:#,#}",
                                                            comServers[i].SensorFrameSizeCounter).Replace(',', '.');
                    }
                    else if (comServers[i].sensorType == SensorType.SleepSensor)
                    {
                        lblSleepSensorFPS.Content = "FPS: " + String.Format("{0:00.0}", comServers[i].SensorFrameCounter);
                        lblSleepSensorBPS.Content = "B/s: " + String.Format("{0:#,#}",
                                                            comServers[i].SensorFrameSizeCounter).Replace(',', '.');
                    }
                    else if (comServers[i].sensorType == SensorType.PillDispenser)
                    {
                        lblPillDispenserFPS.Content = "FPS: " + String.Format("{0:00.0}", comServers[i].SensorFrameCounter);
                        lblPillDispenserBPS.Content = "B/s: " + String.Format("{0:#,#}",
                                                            comServers[i].SensorFrameSizeCounter).Replace(',', '.');
                    }
                    else if (comServers[i].sensorType == SensorType.Wristband)
                    {
                        lblWristbandFPS.Content = "FPS: " + String.Format("{0:00.0}", comServers[i].SensorFrameCounter);
                        lblWristbandBPS.Content = "B/s: " + String.Format("{0:#,#}",
                                                            comServers[i].SensorFrameSizeCounter).Replace(',', '.');
                    }
                    else if (comServers[i].sensorType == SensorType.VoiceTracker)
                    {
                        lblVoiceTrackerFPS.Content = "FPS: " + String.Format("{0:00.0}", comServers[i].SensorFrameCounter);
                        lblVoiceTrackerBPS.Content = "B/s: " + String.Format("{0:#,#}",
                                                            comServers[i].SensorFrameSizeCounter).Replace(',', '.');
                    }

                    // Counters restart after display, so the next tick shows only what arrived
                    // during the following interval.
                    comServers[i].ResetCounters();
                }
            }
        }

        /// <summary>
        /// Handles events from every per-sensor data client; the work runs on the thread pool, and
        /// the list and counters are used here under myLock.
        /// </summary>
        private void comEvents(object sender, PropertyChangedEventArgs e)
        {
            // Returning at once keeps the raising thread from waiting; since each event gets its
            // own task, two events may be handled in a different order than they were raised.
            Task.Run(() =>
            {
                string[] args = e.PropertyName.Split(',');
                if (e.PropertyName.StartsWith("pause"))
                {
                    // A pause from any single client stops the timer for all sensors, leaving the
                    // labels at their last values; 'resume' from any one restarts it.
                    fpsTimer.Stop();

                    Application.Current.Dispatcher.BeginInvoke(
                        new Action(() => tbxInfo.AppendText(" > Acquisition is paused (" + ((ClientCommunication)sender).sensorType + ").\r\n")));
                }
                else if (e.PropertyName.StartsWith("resume"))
                {
                    fpsTimer.Start();

                    Application.Current.Dispatcher.BeginInvoke(
                        new Action(() => tbxInfo.AppendText(" > Acquisition resumed (" + ((ClientCommunication)sender).sensorType + ").\r\n")));
                }
                else if (e.PropertyName.StartsWith("close"))
                {
                    // Under myLock, as the control handler and the timer use the same list and
                    // counters, and close events may be handled at the same time.
                    lock (myLock)
                    {
                        // Example with three clients: the third 'close' makes the count 3, equal
                        // to comServers.Count, and triggers the teardown.
                        counterCloseComServers++;

                        if (counterCloseComServers == comServers.Count)
                        {
                            fpsTimer.Stop();

                            //Remove all comServers
                            for (int i = 0; i < comServers.Count; i++)
                            {
                                // Each client's handler is detached before the list is emptied, so
                                // later events from these clients no longer reach this window.
                                comServers[i].PropertyChanged -= this.comEvents;
                                comServers[i] = null;
                            }
                            comServers.Clear();
                            // Resetting both counters lets the next 'communicator' messages create
                            // clients from ClientID 0 again.
                            counterClient = 0;
                            counterCloseComServers = 0;

                            //Reset variables
                            ClientsStarted.Clear();
                            AllClientsStarted = false;

                            Application.Current.Dispatcher.BeginInvoke(
                                new Action(() => tbxInfo.AppendText(" > Acquisition has stopped.\r\n")));
                        }
                    }
                }
                else if (e.PropertyName.StartsWith("error"))
                {
                    Application.Current.Dispatcher.BeginInvoke(
                        new Action(() => tbxInfo.AppendText(" > *** Error: " + args[1] + " ***\r\n")));

                    //Log to file
                    int clientIndex = ((ClientCommunication)sender).ClientID;
                    // Read from the sender itself: the teardown may already have cleared the list.
                    string[] Errors = ((ClientCommunication)sender).GetErrors();
                    // Null means nothing to log; otherwise each error is tagged '<sensor
                    // type>_<ClientID>', e.g. 'Kinect_0' for a Kinect client with ClientID 0, and
                    // the sender's list is cleared afterwards.
                    if (Errors != null)
                    {
                        foreach (string err in Errors)
                        {
                            try
                            {
                                errorLog.Add("(" + ((ClientCommunication)sender).sensorType + "_" + clientIndex + ")\r\n" + err);
                            }
                            catch (Exception)
                            {
                                Application.Current.Dispatcher.BeginInvoke(
                                    new Action(() => tbxInfo.AppendText(" > *** Error: " + "Failed to log the following error...\r\n" + err + "\r\n")));
                            }
                        }
                        ((ClientCommunication)sender).ClearErrors();
                    }
                }
                else if (e.PropertyName.Contains("Frame"))
                {
                    // Catches failures of the lock block only: the drawing action below runs later
                    // on the UI thread, so its exceptions are not caught here.
                    try
                    {
                        // ClientsStarted is also filled and cleared under myLock.
                        lock (myLock)
                        {
                            int clientIndex = ((ClientCommunication)sender).ClientID;
                            // Indexing throws KeyNotFoundException when the ClientID is not in the
                            // map, e.g. for a frame handled after teardown cleared it; the catch
                            // below then writes the message to the console.
                            if (!ClientsStarted[clientIndex])
                            {
                                ClientsStarted[clientIndex] = true;
                            }

                            // All is checked only while the flag is false; the lookup above
                            // already proved the map holds this client, so it cannot pass on an
                            // empty map.
                            if (!AllClientsStarted && ClientsStarted.All(p => p.Value))
                            {
                                Application.Current.Dispatcher.BeginInvoke(
                                    new Action(() => tbxInfo.AppendText(" > Acquisition started...\r\n")));

                                AllClientsStarted = true;
                            }
                        }

                        // Background priority lets input and rendering run before frame drawing.
                        // Each branch decodes only when its tab is selected and the sender has the
                        // matching type, so data of hidden sensors is not decoded.
                        Application.Current.Dispatcher.BeginInvoke(new Action(
                            () =>
                            {
                                //GUI Display Kinect Images
                                if (tbClient_Display.SelectedIndex == 1
                                    && ((ClientCommunication)sender).sensorType == SensorType.Kinect)
                                {
                                    // The bytes are read from the client when the action runs, not
                                    // when the event was raised.
                                    byte[] kinectBytes = ((ClientCommunication)sender).kinectFrameBytes;
                                    KinectFrame kinectFrame = ((ClientCommunication)sender).kinectSensor.BytesToFrame(kinectBytes);

                                    //Color Type
                                    if (comboBoxKinect.SelectedIndex == 0 && kinectFrame.ColorImage != null)
                                    {
                                        // Each overlay result is assigned back to ColorImage, so
                                        // skeleton, face and person text are drawn in turn onto
                                        // the previous step's output.
                                        kinectFrame.ColorImage = Transform.SkeletonToColor(kinectFrame, ColorTypes.BGR, drawJoints: true, fatLevel: 2);
                                        kinectFrame.ColorImage = Transform.FaceToColor(kinectFrame, ColorTypes.BGR, fatLevel: 8);
                                        kinectFrame.ColorImage = Transform.TextToColor(kinectFrame.ColorImage, kinectFrame, text: "Person ");

                                        // Bgra32 takes 4 bytes per pixel, e.g. a 100 x 100 color
                                        // image is read as 40,000 bytes.
                                        WriteableBitmap writeableBitmap = Convert.BytesToBitmap(kinectFrame.ColorImage,
                                                                                                kinectFrame.WidthColor, kinectFrame.HeightColor, PixelFormats.Bgra32);
                                        imgKinect.Source = writeableBitmap;
                                    }

                                    //Depth Type
                                    if (comboBoxKinect.SelectedIndex == 1 && kinectFrame.DepthImage != null)
                                    {
                                        // Depth uses gamma 0.5 and infrared below uses 0.35,
                                        // applied before the overlays are drawn.
                                        kinectFrame.DepthImage = Transform.GammaCorrection(kinectFrame.DepthImage, kinectFrame.WidthGray, kinectFrame.HeightGray, 0.5);
                                        kinectFrame.DepthImage = Transform.SkeletonToGray(kinectFrame.DepthImage, kinectFrame, ColorTypes.Gray16, drawJoints: true, fatLevel: 4);
                                        kinectFrame.DepthImage = Transform.TextToGray(kinectFrame.DepthImage, kinectFrame, text: "Person ");

                                        // Gray16 takes 2 bytes per pixel, so a 100 x 100 image is
                                        // 20,000 bytes; depth, infrared and body all use the gray
                                        // width and height.
                                        WriteableBitmap writeableBitmap = Convert.BytesToBitmap(kinectFrame.DepthImage,
                                                                                                kinectFrame.WidthGray, kinectFrame.HeightGray, PixelFormats.Gray16);
                                        imgKinect.Source = writeableBitmap;
                                    }

                                    //Infrared Type
                                    if (comboBoxKinect.SelectedIndex == 2 && kinectFrame.InfraImage != null)
                                    {
                                        kinectFrame.InfraImage = Transform.GammaCorrection(kinectFrame.InfraImage, kinectFrame.WidthGray, kinectFrame.HeightGray, 0.35);
                                        kinectFrame.InfraImage = Transform.SkeletonToGray(kinectFrame.InfraImage, kinectFrame, ColorTypes.Gray16, drawJoints: true, fatLevel: 4);
                                        kinectFrame.InfraImage = Transform.TextToGray(kinectFrame.InfraImage, kinectFrame, text: "Person ");

                                        WriteableBitmap writeableBitmap = Convert.BytesToBitmap(kinectFrame.InfraImage,
                                                                                                kinectFrame.WidthGray, kinectFrame.HeightGray, PixelFormats.Gray16);
                                        imgKinect.Source = writeableBitmap;
                                    }

                                    //Body Type
                                    if (comboBoxKinect.SelectedIndex == 3 && kinectFrame.BodyImage != null)
                                    {
                                        // The body image is shown without overlays and as Gray8,
                                        // one byte per pixel.
                                        WriteableBitmap writeableBitmap = Convert.BytesToBitmap(kinectFrame.BodyImage,
                                                                                                kinectFrame.WidthGray, kinectFrame.HeightGray, PixelFormats.Gray8);
                                        imgKinect.Source = writeableBitmap;
                                    }
                                }

                                //GUI Display Localization
                                if (tbClient_Display.SelectedIndex == 2
                                    && ((ClientCommunication)sender).sensorType == SensorType.Localization)
                                {
                                    // Non-image sensors carry a text output, shown as it comes; a
                                    // null output leaves the previous text in place.
                                    byte[] localizationBytes = ((ClientCommunication)sender).localizationFrameBytes;
                                    LocalizationFrame localizationFrame = ((ClientCommunication)sender).localizationSensor.BytesToFrame(localizationBytes);

                                    if (localizationFrame.LocalizationOutput != null)
                                    {
                                        tbxLocalizationData.Text = localizationFrame.LocalizationOutput;
                                    }
                                }

                                //GUI Display SleepSensor
                                if (tbClient_Display.SelectedIndex == 3
                                    && ((ClientCommunication)sender).sensorType == SensorType.SleepSensor)
                                {
                                    byte[] sleepSensorBytes = ((ClientCommunication)sender).sleepSensorFrameBytes;
                                    SleepSensorFrame sleepSensorFrame = ((ClientCommunication)sender).sleepSensorSensor.BytesToFrame(sleepSensorBytes);

                                    if (sleepSensorFrame.SleepSensorOutput != null)
                                    {
                                        tbxSleepSensorData.Text = sleepSensorFrame.SleepSensorOutput;
                                    }
                                }

                                //GUI Display PillDispenser
                                if (tbClient_Display.SelectedIndex == 4
                                    && ((ClientCommunication)sender).sensorType == SensorType.PillDispenser)
                                {
                                    byte[] pillDispenserBytes = ((ClientCommunication)sender).pillDispenserFrameBytes;
                                    PillDispenserFrame pillDispenserFrame = ((ClientCommunication)sender).pillDispenserSensor.BytesToFrame(pillDispenserBytes);

                                    if (pillDispenserFrame.PillDispenserOutput != null)
                                    {
                                        tbxPillDispenserData.Text = pillDispenserFrame.PillDispenserOutput;
                                    }
                                }

                                //GUI Display Wristband
                                if (tbClient_Display.SelectedIndex == 5
                                    && ((ClientCommunication)sender).sensorType == SensorType.Wristband)
                                {
                                    byte[] wristbandBytes = ((ClientCommunication)sender).wristbandFrameBytes;
                                    WristbandFrame wristbandFrame = ((ClientCommunication)sender).wristbandSensor.BytesToFrame(wristbandBytes);

                                    if (wristbandFrame.WristbandOutput != null)
                                    {
                                        tbxWristbandData.Text = wristbandFrame.WristbandOutput;
                                    }
                                }

                                //GUI Display VoiceTracker
                                if (tbClient_Display.SelectedIndex == 6
                                    && ((ClientCommunication)sender).sensorType == SensorType.VoiceTracker)
                                {
                                    byte[] voiceTrackerBytes = ((ClientCommunication)sender).voiceTrackerFrameBytes;
                                    VoiceTrackerFrame voiceTrackerFrame = ((ClientCommunication)sender).voiceTrackerSensor.BytesToFrame(voiceTrackerBytes);

                                    if (voiceTrackerFrame.VoiceTrackerSensorOutput != null)
                                    {
                                        tbxVoiceTrackerData.Text = voiceTrackerFrame.VoiceTrackerSensorOutput;
                                    }
                                }
                            }), System.Windows.Threading.DispatcherPriority.Background);
                    }
                    catch (Exception ex)
                    {
                        // Only the message is written to the console; the error is not logged to
                        // the file or shown in the window.
                        Console.WriteLine(ex.Message);
                    }
                }
            });
        }

        #endregion //Private Methods

        #region CMD Object Methods

        /// <summary>
        /// Creates a RestClient for the endpoint typed in tbxEndPoint and shows its response; the
        /// click handler waits on the UI thread until makeRequest returns.
        /// </summary>
        private void cmdGO_Click(object sender, EventArgs e)
        {
            RestClient request = new RestClient();
            request.EndPoint = tbxEndPoint.Text;
            debugOutput("Rest Client Created");

            string strResponse = request.makeRequest();

            debugOutput(strResponse);
        }

        /// <summary>
        /// Appends directly to tbxInfo, so it must be called on the UI thread, unlike the handlers,
        /// which queue their text through the dispatcher.
        /// </summary>
        private void debugOutput(string text)
        {
            tbxInfo.AppendText(" > " + text + "\r\n");
        }

        #endregion
    }
}
