using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Mimevo.Client;
using SenseLib.Utils;
using SenseLib.Utils.DataIO;

namespace Mimevo.Tests
{
    /// <summary>
    /// A ClientCommunication listening on a free port, with the acquisition server's side of its
    /// connection played over loopback, and the events it raised, in order.
    /// </summary>
    sealed class Session : IDisposable
    {
        public readonly ClientCommunication Client;
        private readonly BlockingCollection<string> events = new BlockingCollection<string>();
        private readonly TcpClient server;
        private readonly BinaryReader reader;

        public Session(SensorType type, int portBand, string name, int id, Dictionary<string, string>[] pars)
        {
            int port = FreePort();
            this.Client = new ClientCommunication(type, port, portBand, name, id, pars);
            this.Client.PropertyChanged += (sender, e) => this.events.Add(e.PropertyName);
            this.Client.BeginListening();

            this.server = new TcpClient("127.0.0.1", port);
            this.reader = new BinaryReader(this.server.GetStream());
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Five parameter dictionaries, one per sensor type but the VoiceTracker, as the server sends them.
        /// </summary>
        public static Dictionary<string, string>[] Parameters()
        {
            return Enumerable.Range(0, 5).Select(i => new Dictionary<string, string>()).ToArray();
        }

        public string NextEvent()
        {
            string name;
            if (!this.events.TryTake(out name, TimeSpan.FromSeconds(30)))
                throw new TimeoutException("no event");
            return name;
        }

        /// <summary>
        /// The opcode, then each part: an int as it is, anything else serialized behind its length.
        /// </summary>
        public void Send(byte op, params object[] parts)
        {
            BinaryWriter writer = new BinaryWriter(this.server.GetStream());
            writer.Write(op);
            foreach (object part in parts)
            {
                if (part is int)
                    writer.Write((int)part);
                else
                {
                    byte[] bytes = Serialization.Serialize(part);
                    writer.Write(bytes.Length);
                    writer.Write(bytes);
                }
            }
            writer.Flush();
        }

        public byte[] ReadMessage()
        {
            return this.reader.ReadBytes(this.reader.ReadInt32());
        }

        public byte ReadByte()
        {
            return this.reader.ReadByte();
        }

        public void Dispose()
        {
            this.server.Dispose();
        }
    }
}
