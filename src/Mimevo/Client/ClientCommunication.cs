/*
 * Runs the client side of a sensor session: it listens on a TCP port, accepts one server
 * connection, and then serves a byte-coded command loop on a background task. Each command byte
 * selects a step of the session: clock sync, naming, probing which sensor devices answer, storing
 * the selection and parameters, starting a sensor, sending its latest serialized frame, pausing,
 * resuming or closing. The sensor wrappers, the last frame of each sensor and that frame's bytes
 * are shared fields. Start commands fill them, and each send command refreshes them after
 * replying. Progress and errors reach observers through PropertyChanged events whose property
 * names carry the event kind and sometimes comma-separated data, and BeginListening must run first
 * because the loop reads from the socket it accepts.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using SenseLib.Utils;
using SenseLib.DataFrames;
using SenseLib.DataFrames.Kinect;
using SenseLib.DataFrames.Localization;
using SenseLib.DataFrames.PillDispenser;
using SenseLib.DataFrames.SleepSensor;
using SenseLib.DataFrames.VoiceTracker;
using SenseLib.DataFrames.Wristband;
using SenseLib.Acquisition.VoiceTracker;
using SenseLib.Acquisition.Wristband;
using SenseLib.Acquisition.Kinect;
using SenseLib.Acquisition.Localization;
using SenseLib.Acquisition.PillDispenser;
using SenseLib.Acquisition.SleepSensor;
using System.IO;
using System.Threading.Tasks;
using SenseLib.Utils.DataIO;
using System.Diagnostics;
using System.ComponentModel;
using System.Net;

namespace Mimevo.Client
{

    /// <summary>
    /// Holds one client's sensor wrappers, cached frames, sockets and session bookkeeping, and
    /// drives them from the commands read in ReadSocket on a background task.
    /// </summary>
    class ClientCommunication : INotifyPropertyChanged
    {
        /// <summary>
        /// One wrapper per sensor kind, all created in the constructor whatever sensorType is;
        /// DisposeSensorsAndFrames disposes them and sets them to null when the loop ends.
        /// </summary>
        public KinectSenseLib kinectSensor;
        public SleepSensorSenseLib sleepSensorSensor;
        public LocalizationSenseLib localizationSensor;
        public PillDispenserSenseLib pillDispenserSensor;
        public WristbandSenseLib wristbandSensor;
        public VoiceTrackerSenseLib voiceTrackerSensor;

        /// <summary>
        /// Last frame fetched from each sensor, taken at initialization (opcodes 151-156) and
        /// replaced after every send of that sensor's frame.
        /// </summary>
        public KinectFrame kinectFrame;
        public SleepSensorFrame sleepSensorFrame;
        public LocalizationFrame localizationFrame;
        public PillDispenserFrame pillDispenserFrame;
        public WristbandFrame wristbandFrame;
        public VoiceTrackerFrame voiceTrackerFrame;

        /// <summary>
        /// Serialized form of the matching frame field; a send command transmits these bytes, so
        /// the server receives the frame fetched at the previous request or at initialization
        /// rather than one captured at request time.
        /// </summary>
        public byte[] kinectFrameBytes;
        public byte[] sleepSensorFrameBytes;
        public byte[] localizationFrameBytes;
        public byte[] pillDispenserFrameBytes;
        public byte[] wristbandFrameBytes;
        public byte[] voiceTrackerFrameBytes;

        /// <summary>
        /// Main listener and the accepted server socket; s stays null until WaitForServer returns.
        /// </summary>
        private TcpListener tcpLsn;
        private Socket s;
        private int Port;

        /// <summary>
        /// Optional second listener, started only when PortBand is positive. ReadSocket builds the
        /// band stream from sBand, and when sBand is null every band write is skipped.
        /// </summary>
        private TcpListener tcpLsnBand;
        private Socket sBand;
        private int PortBand;

        public int ClientID { get; private set; }
        /// <summary>
        /// Replaced by command 1 and included in the "communicator" event raised by command 4.
        /// </summary>
        private string clientName;

        /// <summary>
        /// Decides which single sensor the pause (200) and resume (201) commands act on; the other
        /// sensors are left as they are.
        /// </summary>
        public SensorType sensorType { get; private set; }
        /// <summary>
        /// Loop condition of ReadSocket. Command 222 or a read failure on a disconnected or ended
        /// stream sets it false. Since the loop checks it only between commands, clearing it from
        /// outside takes effect once the blocking read of the next opcode returns.
        /// </summary>
        public bool IsAlive { get; set; }
        /// <summary>
        /// Result of the last probe by CheckDevices: 1 for each sensor that answered, 0 otherwise;
        /// command 222 sets it and SelectedDevices to null.
        /// </summary>
        public Dictionary<SensorType, int> AvailableDevices { get; private set; }
        /// <summary>
        /// Set by command 3; SensorUtils.SensorDictionaryCount of this map is the number of
        /// command-4 messages that complete one configuration round.
        /// </summary>
        public Dictionary<SensorType, int> SelectedDevices { get; private set; }

        /// <summary>
        /// Per-sensor settings, indexed by position: 0 holds the Kinect keys ColorScale, GrayScale,
        /// ColorCompress and GrayCompress; 1 to 4 hold Address and Frequency for localization,
        /// sleep sensor, pill dispenser and wristband. Command 4 replaces the whole array.
        /// </summary>
        public Dictionary<string, string>[] Parameters { get; private set; }
        /// <summary>
        /// Ports queued through the BandPort setter; they are sent over the band connection and
        /// cleared when a command-4 round completes.
        /// </summary>
        private List<int> bandPort;


        /// <summary>
        /// Write-only, and each assignment appends rather than replaces: setting 5000 and then 5001
        /// queues both ports for the next band message.
        /// </summary>
        public int BandPort
        {
            set
            {
                this.bandPort.Add(value);
            }
        }

        /// <summary>
        /// Frames sent since the last reset; the size counter sums the lengths of the packaged
        /// messages actually written, not of the raw frame bytes. ResetCounters and the pause
        /// command set both to zero.
        /// </summary>
        public int SensorFrameCounter { get; private set; }
        public int SensorFrameSizeCounter { get; private set; }

        /// <summary>
        /// Collects every exception caught in the command loop; it is closed when the loop ends.
        /// </summary>
        private Logger errorLog;

        /// <summary>
        /// Used as a general event channel: the property name carries the event kind, such as
        /// "ServerConnected", "CheckDevicesStart", "error,&lt;message&gt;" or "close". It is raised
        /// from thread-pool tasks, so handlers run off the thread that called BeginListening.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string args)
        {
            // The handler is copied to a local first, so a subscriber removed between the null
            // check and the call cannot cause a null dereference.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(args));
            }
        }

        /// <summary>
        /// Parametrized constructor 
        /// </summary>
        /// <param name="type">type of sensor to be handled </param>
        /// <param name="port">port on which the server connection is awaited</param>
        /// <param name="portBand">port of the band connection, 0 or less to disable it</param>
        /// <param name="name">name of the client</param>
        /// <param name="id">identifier of the client</param>
        /// <param name="pars">sensor parameters</param>
        public ClientCommunication(SensorType type, int port, int portBand, string name, int id, Dictionary<string, string>[] pars)
        {
            this.sensorType = type;
            this.clientName = name;
            this.IsAlive = true;
            this.ClientID = id;
            this.Parameters = pars;
            // Holds ports queued through the BandPort setter until a command-4 round completes.
            this.bandPort = new List<int>(1);

            this.AvailableDevices = new Dictionary<SensorType, int>();
            this.SelectedDevices = new Dictionary<SensorType, int>();

            // All six wrappers exist from the start because command handling and
            // DisposeSensorsAndFrames may call into any of them, not only the one matching
            // sensorType.
            this.kinectSensor = new KinectSenseLib();
            this.localizationSensor = new LocalizationSenseLib();
            this.sleepSensorSensor = new SleepSensorSenseLib();
            this.pillDispenserSensor = new PillDispenserSenseLib();
            this.wristbandSensor = new WristbandSenseLib();
            this.voiceTrackerSensor = new VoiceTrackerSenseLib();

            // The ports are only stored here; nothing listens until BeginListening runs.
            this.Port = port;
            this.PortBand = portBand;

            this.errorLog = new Logger(25, "", true);
        }

        /// <summary>
        /// The returned task completes once the server has connected, not when the session ends;
        /// the reading loop keeps running afterwards on its own task.
        /// </summary>
        public async Task BeginListening()
        {
            this.tcpLsn = new TcpListener(System.Net.IPAddress.Any, Port);
            this.tcpLsn.Start();

            // A band listener exists only for a positive port; otherwise the field is cleared so
            // shutdown skips band cleanup.
            if (PortBand > 0)
            {
                this.tcpLsnBand = new TcpListener(System.Net.IPAddress.Any, PortBand);
                this.tcpLsnBand.Start();
            }
            else
                this.tcpLsnBand = null;

            // AcceptSocket blocks, so it runs on a pool thread and is awaited before any reading
            // starts, ensuring s is set when ReadSocket begins.
            await Task.Run(() => this.WaitForServer());

            // This task is not kept, so callers learn that the session has ended only through the
            // "close" event.
            Task.Run(() => this.ReadSocket());
        }

        /// <summary>
        /// Blocks until the first connection arrives on the main listener, keeps that socket and
        /// raises "ServerConnected"; later connection attempts are never accepted.
        /// </summary>
        private void WaitForServer()
        {
            this.s = this.tcpLsn.AcceptSocket();

            OnPropertyChanged("ServerConnected");
        }

        /// <summary>
        /// Also called by the pause command (200).
        /// </summary>
        public void ResetCounters()
        {
            this.SensorFrameCounter = 0;
            this.SensorFrameSizeCounter = 0;
        }

        /// <summary>
        /// Returns the logged events, or null when there is no logger.
        /// </summary>
        public string[] GetErrors()
        {
            if (this.errorLog != null)
                return this.errorLog.GetEvents();

            return null;
        }

        public void ClearErrors()
        {
            this.errorLog?.Clear();
        }

        /// <summary>
        /// Reads up to count bytes in pieces of at most 81920, so a large length prefix does not
        /// allocate its full size before any data arrives. For count 200000 with full reads, the
        /// pieces are 81920, 81920 and 36160 bytes. Count 0 yields an empty array, and a negative
        /// count throws, which the command loop catches and logs.
        /// </summary>
        private static byte[] ReadBytesChunked(BinaryReader reader, int count)
        {
            if (count < 0)
                throw new ArgumentOutOfRangeException("count");

            using (MemoryStream buffer = new MemoryStream())
            {
                byte[] chunk = new byte[Math.Min(count, 81920)];
                int remaining = count;
                while (remaining > 0)
                {
                    // Read may return fewer bytes than asked, so remaining is reduced by what
                    // actually arrived.
                    int read = reader.Read(chunk, 0, Math.Min(chunk.Length, remaining));
                    // Zero means the stream has ended: the bytes gathered so far are returned,
                    // possibly fewer than count, and the deserializer then sees the shorter
                    // buffer.
                    if (read == 0)
                        break;
                    buffer.Write(chunk, 0, read);
                    remaining -= read;
                }
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// Read process from TCP Socket
        /// </summary>
        private void ReadSocket()
        {
            // Wire format: each command starts with one opcode byte, sometimes followed by
            // little-endian Int32 values from BinaryReader and by serialized blobs that each carry
            // an Int32 length prefix. Replies are PackageMessage-framed data or single raw bytes,
            // and some commands send no reply at all.
            byte[] responseBytes;

            NetworkStream bandStrm = null;
            BinaryReader bandRad = null;

            // Per-process CPU counter looked up by process name; its value is summed over cores,
            // hence the division by ProcessorCount in command 5. The first NextValue call returns
            // 0.
            PerformanceCounter cpuCounter = new PerformanceCounter("Process", "% Processor Time",
                     Process.GetCurrentProcess().ProcessName);

            // Counts command-4 messages in the current configuration round.
            int devicesCompleted = 0;

            // Band streams exist only when a band socket does; null streams turn off the band
            // steps of commands 4 and 5 and of shutdown.
            if (this.sBand != null)
            {
                bandStrm = new NetworkStream(this.sBand);
                bandRad = new BinaryReader(bandStrm);
            }

            NetworkStream serverStrm = new NetworkStream(this.s);

            // Disposing the reader also disposes serverStrm, but a NetworkStream built from a bare
            // Socket does not own it, so the socket is disposed separately after the loop.
            using (BinaryReader serverRad = new BinaryReader(serverStrm))
            {
                while (this.IsAlive)
                {
                    try
                    {
                        // Blocks until the next opcode; an ended stream throws
                        // EndOfStreamException, which the catch below turns into loop exit. An
                        // opcode with no case is ignored and gets no reply.
                        byte opNum = serverRad.ReadByte();
                        switch (opNum)
                        {
                            //* Network sync
                            case 0:
                                // Replies with the client's current local time, serialized and
                                // packaged.
                                byte[] responseCalibration = Serialization.Serialize(DateTime.Now);
                                responseBytes = Serialization.PackageMessage(responseCalibration);
                                serverStrm.Write(responseBytes, 0, responseBytes.Length);
                                break;
                            //* Recieves name 
                            case 1:
                                // Name arrives as an Int32 length followed by a serialized string.
                                int nameBytesLength = serverRad.ReadInt32();
                                byte[] recievedName = ReadBytesChunked(serverRad, nameBytesLength);
                                this.clientName = Serialization.Deserialize<string>(recievedName);
                                break;
                            //* Recieves dictionary of sensors to active and frames to receive
                            case 2:
                                // Two length-prefixed blobs follow: the requested device map, then
                                // a parameter array used only for this probe and not stored in
                                // Parameters.
                                int dicDevBytLength = serverRad.ReadInt32();
                                byte[] recievedDict = ReadBytesChunked(serverRad, dicDevBytLength);
                                Dictionary<SensorType, int> clientDevices =
                                    Serialization.Deserialize<Dictionary<SensorType, int>>(recievedDict);

                                int dicParBytLength = serverRad.ReadInt32();
                                byte[] recievedPars = ReadBytesChunked(serverRad, dicParBytLength);
                                Dictionary<string, string>[] clientPars =
                                    Serialization.Deserialize<Dictionary<string, string>[]>(recievedPars);

                                // Raised before probing because CheckDevices blocks this loop
                                // until every probe finishes, each probe receiving a 10000 ms
                                // timeout.
                                OnPropertyChanged("CheckDevicesStart");

                                // The probe result replaces AvailableDevices and is sent back as
                                // the reply.
                                this.AvailableDevices = this.CheckDevices(clientDevices, clientPars, 10000, ref bandStrm, ref bandRad);

                                byte[] resSensorsAvailable = Serialization.Serialize(this.AvailableDevices);
                                responseBytes = Serialization.PackageMessage(resSensorsAvailable);
                                serverStrm.Write(responseBytes, 0, responseBytes.Length);

                                this.OnPropertyChanged("CheckDevicesEnd");
                                break;
                            //* Recieves dictionary of selected sensors
                            case 3:
                                // Replaces the selection; its size fixes how many command-4
                                // messages finish the next round.
                                int dicSelBytLength = serverRad.ReadInt32();
                                byte[] recievedSelDict = ReadBytesChunked(serverRad, dicSelBytLength);
                                this.SelectedDevices = Serialization.Deserialize<Dictionary<SensorType, int>>(recievedSelDict);

                                OnPropertyChanged("SelectedDevices");
                                break;
                            //* Recieves dictionary of parameters
                            case 4:
                                // Carries the client port and sensor type as Int32 values, then a
                                // parameter array that replaces Parameters. The event string packs
                                // port, type and current name: port 6001, type 2 and name "Lab"
                                // give "communicator,6001,2,Lab".
                                int clientPort = serverRad.ReadInt32();
                                int clientSensorType = serverRad.ReadInt32();

                                int dicParSelBytLength = serverRad.ReadInt32();
                                byte[] recievedParSelDict = ReadBytesChunked(serverRad, dicParSelBytLength);
                                this.Parameters = Serialization.Deserialize<Dictionary<string, string>[]>(recievedParSelDict);

                                OnPropertyChanged("communicator," + clientPort + "," + clientSensorType + "," + clientName);

                                // With three selected devices, the third command 4 sends the band
                                // message and raises "all_communicators", then the count restarts
                                // at zero.
                                devicesCompleted++;
                                if (devicesCompleted == SensorUtils.SensorDictionaryCount(this.SelectedDevices))
                                {
                                    try
                                    {
                                        // Band message: byte 4, the Int32 count of ports, then
                                        // each port as an Int32 in BitConverter's machine byte
                                        // order, flushed after every write. Any failure is
                                        // swallowed so the round still completes.
                                        if (bandStrm != null && bandRad != null && bandPort.Count > 0)
                                        {
                                            bandStrm.WriteByte(4);
                                            bandStrm.Flush();
                                            bandStrm.Write(
                                                BitConverter.GetBytes(bandPort.Count), 0, sizeof(int));
                                            bandStrm.Flush();

                                            for (int i = 0; i < bandPort.Count; i++)
                                            {
                                                bandStrm.Write(
                                                    BitConverter.GetBytes(bandPort[i]), 0, sizeof(int));
                                                bandStrm.Flush();
                                            }
                                        }
                                    }
                                    catch (Exception) { }

                                    // Reset whatever the band outcome, so the next round counts
                                    // from zero and queued ports are dropped rather than resent.
                                    devicesCompleted = 0;
                                    bandPort.Clear();
                                    OnPropertyChanged("all_communicators");

                                }

                                // Every command 4 receives a single byte 4 as acknowledgement,
                                // after the round bookkeeping.
                                serverStrm.WriteByte(4);
                                break;
                            //* Recieving mean processor usage
                            case 5:
                                // Pings the band peer with byte 5 and waits for one byte back. An
                                // IOException, including EndOfStreamException, disposes and clears
                                // both band objects, so band traffic stops for the rest of the
                                // session and band cleanup is skipped at shutdown.
                                if (bandStrm != null && bandRad != null)
                                {
                                    try
                                    {
                                        bandStrm.WriteByte(5);
                                        bandStrm.Flush();
                                        bandRad.ReadByte();
                                    }
                                    catch (IOException)
                                    {
                                        bandStrm.Dispose();
                                        bandStrm = null;
                                        bandRad.Dispose();
                                        bandRad = null;
                                    }
                                }

                                // Average usage per core, truncated to a byte: 240 on 8 cores
                                // gives 30.
                                byte cpuUsage = (byte)(cpuCounter.NextValue() / Environment.ProcessorCount);
                                responseBytes = new byte[1] { cpuUsage };
                                serverStrm.Write(responseBytes, 0, responseBytes.Length);

                                break;
                            /***************
                             * INIT SENSORS
                             ***************/
                            //* Kinect Sensor
                            case 151:
                                // Kinect start: reads a length-prefixed stream selection, then
                                // takes its settings from Parameters[0]. Scales are percentages
                                // turned into factors, so ColorScale "50" becomes 0.5f. A missing
                                // key or non-numeric value throws before InitializeSensor, and the
                                // loop logs it.
                                int kinectBytLength = serverRad.ReadInt32();
                                byte[] recievedKinectSelection = ReadBytesChunked(serverRad, kinectBytLength);
                                KinectSelection selectedKinectStreams =
                                    Serialization.Deserialize<KinectSelection>(recievedKinectSelection);

                                int colorScale = int.Parse(this.Parameters[0]["ColorScale"]);
                                int grayScale = int.Parse(this.Parameters[0]["GrayScale"]);

                                int colorCompression = int.Parse(this.Parameters[0]["ColorCompress"]);
                                int grayCompression = int.Parse(this.Parameters[0]["GrayCompress"]);

                                this.kinectSensor.InitializeSensor(selectedKinectStreams, (float)(colorScale / 100.0),
                                    (float)(grayScale / 100.0), colorCompression, grayCompression);

                                // The first frame is fetched now so the first send command already
                                // has bytes to transmit.
                                this.kinectFrame = this.kinectSensor.GetFrame();
                                this.kinectFrameBytes = this.kinectSensor.FrameToBytes(this.kinectFrame);

                                break;
                            //* Localization Sensor
                            case 152:
                                string locAddress = "https://" + this.Parameters[1]["Address"];
                                int locFreqMs = int.Parse(this.Parameters[1]["Frequency"]);

                                this.localizationSensor.UpdateConnectionLink(locAddress);
                                this.localizationSensor.UpdateConnectionPeriod(locFreqMs);
                                this.localizationSensor.InitializeSensor();

                                this.localizationFrame = this.localizationSensor.GetFrame();
                                this.localizationFrameBytes = this.localizationSensor.FrameToBytes(this.localizationFrame);

                                break;
                            //* SleepSensor Sensor
                            case 153:
                                // Same pattern as localization, using Parameters[2].
                                string sleAddress = "https://" + this.Parameters[2]["Address"];
                                int sleFreqMs = int.Parse(this.Parameters[2]["Frequency"]);

                                this.sleepSensorSensor.UpdateConnectionLink(sleAddress);
                                this.sleepSensorSensor.UpdateConnectionPeriod(sleFreqMs);
                                this.sleepSensorSensor.InitializeSensor();

                                this.sleepSensorFrame = this.sleepSensorSensor.GetFrame();
                                this.sleepSensorFrameBytes = this.sleepSensorSensor.FrameToBytes(this.sleepSensorFrame);
                                break;

                            //* PillDispenser Sensor
                            case 154:
                                // Same pattern, using Parameters[3].
                                string pilAddress = "https://" + this.Parameters[3]["Address"];
                                int pilFreqMs = int.Parse(this.Parameters[3]["Frequency"]);

                                this.pillDispenserSensor.UpdateConnectionLink(pilAddress);
                                this.pillDispenserSensor.UpdateConnectionPeriod(pilFreqMs);
                                this.pillDispenserSensor.InitializeSensor();

                                this.pillDispenserFrame = this.pillDispenserSensor.GetFrame();
                                this.pillDispenserFrameBytes = this.pillDispenserSensor.FrameToBytes(this.pillDispenserFrame);
                                break;
                            //* Wristband Sensor
                            case 155:
                                // Same pattern, using Parameters[4].
                                string wrsAddress = "https://" + this.Parameters[4]["Address"];
                                int wrsFreqMs = int.Parse(this.Parameters[4]["Frequency"]);

                                this.wristbandSensor.UpdateConnectionLink(wrsAddress);
                                this.wristbandSensor.UpdateConnectionPeriod(wrsFreqMs);
                                this.wristbandSensor.InitializeSensor();

                                this.wristbandFrame = this.wristbandSensor.GetFrame();
                                this.wristbandFrameBytes = this.wristbandSensor.FrameToBytes(this.wristbandFrame);

                                break;
                            //* VoiceTracker Sensor
                            case 156:
                                // The voice tracker takes no settings from Parameters.
                                this.voiceTrackerSensor.InitializeSensor();

                                this.voiceTrackerFrame = this.voiceTrackerSensor.GetFrame();
                                this.voiceTrackerFrameBytes = this.voiceTrackerSensor.FrameToBytes(this.voiceTrackerFrame);

                                break;
                            /***************
                             * SENDING FRAMES VIA TCP
                             ***************/

                            //* Kinect Sensor
                            case 171:
                                // Sends the cached bytes first, then counts the message, then
                                // fetches the next frame and raises an event named after the frame
                                // field, so the reply does not wait on a new capture.
                                responseBytes = Serialization.PackageMessage(this.kinectFrameBytes);
                                serverStrm.Write(responseBytes, 0, responseBytes.Length);

                                this.SensorFrameCounter += 1;
                                this.SensorFrameSizeCounter += responseBytes.Length;

                                this.kinectFrame = this.kinectSensor.GetFrame();
                                this.kinectFrameBytes = this.kinectSensor.FrameToBytes(this.kinectFrame);
                                OnPropertyChanged("kinectFrame");
                                break;
                            //* Localization Sensor
                            case 172:
                                
                                // Same send, count and refill order as the Kinect case.
                                responseBytes = Serialization.PackageMessage(this.localizationFrameBytes);
                                serverStrm.Write(responseBytes, 0, responseBytes.Length);

                                this.SensorFrameCounter += 1;
                                this.SensorFrameSizeCounter += responseBytes.Length;

                                this.localizationFrame = this.localizationSensor.GetFrame();
                                this.localizationFrameBytes = this.localizationSensor.FrameToBytes(this.localizationFrame);
                                OnPropertyChanged("localizationFrame");

                                break;
                            //* SleepSensor Sensor
                            case 173:
                                
                                // Same send, count and refill order as the Kinect case.
                                responseBytes = Serialization.PackageMessage(this.sleepSensorFrameBytes);
                                serverStrm.Write(responseBytes, 0, responseBytes.Length);

                                this.SensorFrameCounter += 1;
                                this.SensorFrameSizeCounter += responseBytes.Length;

                                this.sleepSensorFrame = this.sleepSensorSensor.GetFrame();
                                this.sleepSensorFrameBytes = this.sleepSensorSensor.FrameToBytes(this.sleepSensorFrame);
                                OnPropertyChanged("sleepSensorFrame");
                                break;
                            //* PillDispenser Sensor
                            case 174:
                                
                                // Same send, count and refill order as the Kinect case.
                                responseBytes = Serialization.PackageMessage(this.pillDispenserFrameBytes);
                                serverStrm.Write(responseBytes, 0, responseBytes.Length);

                                this.SensorFrameCounter += 1;
                                this.SensorFrameSizeCounter += responseBytes.Length;

                                this.pillDispenserFrame = this.pillDispenserSensor.GetFrame();
                                this.pillDispenserFrameBytes = this.pillDispenserSensor.FrameToBytes(this.pillDispenserFrame);
                                OnPropertyChanged("pillDispenserFrame");
                                break;
                            //* Wristband Sensor
                            case 175:
                                
                                // Same send, count and refill order as the Kinect case.
                                responseBytes = Serialization.PackageMessage(this.wristbandFrameBytes);
                                serverStrm.Write(responseBytes, 0, responseBytes.Length);

                                this.SensorFrameCounter += 1;
                                this.SensorFrameSizeCounter += responseBytes.Length;

                                this.wristbandFrame = this.wristbandSensor.GetFrame();
                                this.wristbandFrameBytes = this.wristbandSensor.FrameToBytes(this.wristbandFrame);
                                OnPropertyChanged("wristbandFrame");
                                break;
                            //* VoiceTracker Sensor
                            case 176:
                                
                                // Same send, count and refill order as the Kinect case.
                                responseBytes = Serialization.PackageMessage(this.voiceTrackerFrameBytes);
                                serverStrm.Write(responseBytes, 0, responseBytes.Length);

                                this.SensorFrameCounter += 1;
                                this.SensorFrameSizeCounter += responseBytes.Length;

                                this.voiceTrackerFrame = this.voiceTrackerSensor.GetFrame();
                                this.voiceTrackerFrameBytes = this.voiceTrackerSensor.FrameToBytes(this.voiceTrackerFrame);
                                OnPropertyChanged("voiceTrackerFrame");

                                break;
                            /***************
                             * CONTROL OPERATIONS
                             ***************/
                            case 200:
                                // Pause: closes only the sensor matching sensorType, does nothing
                                // for the voice tracker, resets the counters and sends no reply.
                                if (this.sensorType == SensorType.Kinect)
                                    this.kinectSensor.CloseSensor();
                                else if (this.sensorType == SensorType.Localization)
                                    this.localizationSensor.CloseSensor();
                                else if (this.sensorType == SensorType.SleepSensor)
                                    this.sleepSensorSensor.CloseSensor();
                                else if (this.sensorType == SensorType.PillDispenser)
                                    this.pillDispenserSensor.CloseSensor();
                                else if (this.sensorType == SensorType.Wristband)
                                    this.wristbandSensor.CloseSensor();
                                else if (this.sensorType == SensorType.VoiceTracker)
                                {

                                }

                                this.ResetCounters();
                                OnPropertyChanged("pause");
                                break;
                            case 201:
                                // Resume: the Kinect is reopened with OpenSensor, while web
                                // sensors rerun InitializeSensor with the link and period already
                                // set; no reply is sent.
                                if (this.sensorType == SensorType.Kinect)
                                    this.kinectSensor.OpenSensor();
                                else if (this.sensorType == SensorType.Localization)
                                    this.localizationSensor.InitializeSensor();
                                else if (this.sensorType == SensorType.SleepSensor)
                                    this.sleepSensorSensor.InitializeSensor();
                                else if (this.sensorType == SensorType.PillDispenser)
                                    this.pillDispenserSensor.InitializeSensor();
                                else if (this.sensorType == SensorType.Wristband)
                                    this.wristbandSensor.InitializeSensor();
                                else if (this.sensorType == SensorType.VoiceTracker)
                                {

                                }

                                OnPropertyChanged("resume");
                                break;
                            case 222:
                                // Close: clears both device maps, acknowledges with byte 222 and
                                // ends the loop once this iteration finishes.
                                this.AvailableDevices = null;
                                this.SelectedDevices = null;

                                responseBytes = new byte[1] { 222 };
                                serverStrm.Write(responseBytes, 0, responseBytes.Length);

                                this.IsAlive = false;
                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        // Only a lost connection or an ended stream stops the loop. Other
                        // failures, such as a bad number or a missing parameter key, are logged
                        // and reported as "error,<message>", and reading continues with the next
                        // byte.
                        if (!this.s.Connected || e is EndOfStreamException)
                            this.IsAlive = false;

                        this.errorLog.Add(e);

                        OnPropertyChanged("error," + e.Message);
                    }
                }
            }

            // Teardown after the loop: log, CPU counter, sensors and frames, then the main
            // listener and server socket.
            this.errorLog.Close();
            cpuCounter.Dispose();
            this.DisposeSensorsAndFrames();

            this.tcpLsn.Stop();
            this.tcpLsn = null;

            this.s.Dispose();
            this.s = null;

            // Band cleanup needs the listener, the socket and both streams still present, so it is
            // skipped after command 5 has cleared the streams.
            if (this.tcpLsnBand != null && this.sBand != null && bandStrm != null && bandRad != null)
            {
                // Linger of 5 seconds lets unsent band data drain for up to that long when the
                // socket is disposed.
                this.sBand.LingerState = new LingerOption(true, 5);

                this.tcpLsnBand.Stop();
                this.tcpLsnBand = null;

                this.sBand.Dispose();
                this.sBand = null;

                bandStrm.Dispose();
                bandRad.Dispose();
                bandStrm = null;
                bandRad = null;
            }

            // "close" is the last event a session raises.
            OnPropertyChanged("close");
        }

        /// <summary>
        /// Disposes and clears each wrapper, then each frame; the frames use ?. because a sensor
        /// that was never started has none. The byte caches are dropped too, so no sensor state
        /// remains after the loop.
        /// </summary>
        private void DisposeSensorsAndFrames()
        {
            // Sensors
            this.kinectSensor.DisposeKinectSenseLib();
            this.localizationSensor.DisposeLocalizationSenseLib();
            this.sleepSensorSensor.DisposeSleepSensorSenseLib();
            this.pillDispenserSensor.DisposePillDispenserSenseLib();
            this.wristbandSensor.DisposeWristbandSenseLib();
            this.voiceTrackerSensor.DisposeVoiceTrackerSenseLib();

            this.kinectSensor = null;
            this.localizationSensor = null;
            this.sleepSensorSensor = null;
            this.pillDispenserSensor = null;
            this.wristbandSensor = null;
            this.voiceTrackerSensor = null;

            // Frames
            this.kinectFrame?.DisposeFrame();
            this.localizationFrame?.DisposeFrame();
            this.sleepSensorFrame?.DisposeFrame();
            this.pillDispenserFrame?.DisposeFrame();
            this.wristbandFrame?.DisposeFrame();
            this.voiceTrackerFrame?.DisposeFrame();

            this.kinectFrame = null;
            this.localizationFrame = null;
            this.sleepSensorFrame = null;
            this.pillDispenserFrame = null;
            this.wristbandFrame = null;
            this.voiceTrackerFrame = null;

            this.kinectFrameBytes = null;
            this.localizationFrameBytes = null;
            this.sleepSensorFrameBytes = null;
            this.pillDispenserFrameBytes = null;
            this.wristbandFrameBytes = null;
            this.voiceTrackerFrameBytes = null;
        }

        /// <summary>
        /// Probes each sensor whose requested value is positive on its own task, waits for all, and
        /// returns a map that starts as SensorUtils.SensorDictionary(0) with 1 for each sensor that
        /// answered. devices must contain every sensor key, since the indexer throws on a missing
        /// one. With Kinect 1, Wristband 2 and the rest 0, two probes run, and if only the
        /// wristband answers the result has Wristband 1 and all else 0.
        /// </summary>
        public Dictionary<SensorType, int> CheckDevices(Dictionary<SensorType, int> devices, Dictionary<string, string>[] parameters,
            int msTimeout, ref NetworkStream nsBand, ref BinaryReader rBand)
        {
            Dictionary<SensorType, int> sensorDict = SensorUtils.SensorDictionary(0);
            // 10 is only the initial capacity; at most six probes are added.
            List<Task> tasks = new List<Task>(10);

            if (devices[SensorType.Kinect] > 0)
            {
                tasks.Add(Task.Run(() =>
                {
                    try
                    {
                        // The Kinect probe starts with no streams selected and is closed in
                        // finally, so the probe leaves the sensor closed whatever the outcome.
                        this.kinectSensor.InitializeSensor(new KinectSelection(false), 1.0f, 1.0f, 80, 0);

                        if (this.kinectSensor.IsSensorAvailable(msTimeout))
                            sensorDict[SensorType.Kinect] = 1;
                    }
                    catch (Exception) { sensorDict[SensorType.Kinect] = 0; }
                    finally { this.kinectSensor.CloseSensor(); }
                }));
            }

            if (devices[SensorType.Localization] > 0)
            {
                tasks.Add(Task.Run(() =>
                {
                    try
                    {
                        // Web probes set only the link and period and do not initialize; the
                        // wrapper keeps these settings afterwards. Any exception, such as a
                        // missing key, marks the sensor 0.
                        Dictionary<string, string> locPars = parameters[1];

                        string locAddress = "https://" + locPars["Address"];
                        int locFreqMs = int.Parse(locPars["Frequency"]);

                        this.localizationSensor.UpdateConnectionLink(locAddress);
                        this.localizationSensor.UpdateConnectionPeriod(locFreqMs);

                        if (this.localizationSensor.IsSensorAvailable(msTimeout))
                            sensorDict[SensorType.Localization] = 1;
                    }
                    catch (Exception) { sensorDict[SensorType.Localization] = 0; }
                }));
            }

            if (devices[SensorType.SleepSensor] > 0)
            {
                tasks.Add(Task.Run(() =>
                {
                    try
                    {
                        Dictionary<string, string> slePars = parameters[2];

                        string sleAddress = "https://" + slePars["Address"];
                        int sleFreqMs = int.Parse(slePars["Frequency"]);

                        this.sleepSensorSensor.UpdateConnectionLink(sleAddress);
                        this.sleepSensorSensor.UpdateConnectionPeriod(sleFreqMs);

                        if (this.sleepSensorSensor.IsSensorAvailable(msTimeout))
                            sensorDict[SensorType.SleepSensor] = 1;
                    }
                    catch (Exception) { sensorDict[SensorType.SleepSensor] = 0; }
                }));
            }

            if (devices[SensorType.PillDispenser] > 0)
            {
                tasks.Add(Task.Run(() =>
                {
                    try
                    {
                        Dictionary<string, string> pdsPars = parameters[3];

                        string pdsAddress = "https://" + pdsPars["Address"];
                        int pdsFreqMs = int.Parse(pdsPars["Frequency"]);

                        this.pillDispenserSensor.UpdateConnectionLink(pdsAddress);
                        this.pillDispenserSensor.UpdateConnectionPeriod(pdsFreqMs);

                        if (this.pillDispenserSensor.IsSensorAvailable(msTimeout))
                            sensorDict[SensorType.PillDispenser] = 1;
                    }
                    catch (Exception) { sensorDict[SensorType.PillDispenser] = 0; }
                }));
            }

            if (devices[SensorType.Wristband] > 0)
            {
                tasks.Add(Task.Run(() =>
                {
                    try
                    {
                        Dictionary<string, string> wrkPars = parameters[4];

                        string wrkAddress = "https://" + wrkPars["Address"];
                        int wrkFreqMs = int.Parse(wrkPars["Frequency"]);

                        this.wristbandSensor.UpdateConnectionLink(wrkAddress);
                        this.wristbandSensor.UpdateConnectionPeriod(wrkFreqMs);

                        if (this.wristbandSensor.IsSensorAvailable(msTimeout))
                            sensorDict[SensorType.Wristband] = 1;
                    }
                    catch (Exception) { sensorDict[SensorType.Wristband] = 0; }
                }));
            }

            if (devices[SensorType.VoiceTracker] > 0)
            {
                tasks.Add(Task.Run(() =>
                {
                    try
                    {
                        // The voice tracker reports availability as a string, and only "1" counts
                        // as present.
                        string vocAvailability = this.voiceTrackerSensor.IsSensorAvailable(msTimeout);

                        if (vocAvailability == "1")
                            sensorDict[SensorType.VoiceTracker] = 1;
                    }
                    catch (Exception) { sensorDict[SensorType.VoiceTracker] = 0; }
                }));
            }

            // Blocks the caller, the command loop, until every probe ends; probes catch their own
            // exceptions, so WaitAll does not rethrow them.
            Task.WaitAll(tasks.ToArray());

            return sensorDict;
        }
    }
}
