// Stand-in for the sensor web services behind the Localization, SleepSensor, PillDispenser and Wristband
// sensors: those are servers that can't be had here. It serves HTTPS on 127.0.0.1 with the self-signed
// certificate SensorWebService.pfx (password "stand-in"): each GET is answered with the next reading
// given to it, the last one repeated; with no readings it answers 503.
// Start: SensorWebService.exe <port> <file>, one reading a line of the file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace SensorWebService
{
    public class SensorWebService : IDisposable
    {
        private readonly TcpListener listener;
        private readonly List<string> readings;
        private int served;

        public X509Certificate2 Certificate { get; private set; }

        public int Port { get { return ((IPEndPoint)this.listener.LocalEndpoint).Port; } }

        /// <summary>
        /// Starts serving on 127.0.0.1:port (0 for any free port).
        /// </summary>
        public SensorWebService(int port, IEnumerable<string> readings)
        {
            this.readings = readings.ToList();
            this.Certificate = new X509Certificate2(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SensorWebService.pfx"), "stand-in");

            this.listener = new TcpListener(IPAddress.Loopback, port);
            this.listener.Start();
            Task.Run(() => this.Serve());
        }

        public static void Main(string[] args)
        {
            using (SensorWebService service = new SensorWebService(int.Parse(args[0]), File.ReadAllLines(args[1])))
            {
                Console.WriteLine("Serving " + args[1] + " on https://127.0.0.1:" + service.Port + "/ (Enter stops)");
                Console.ReadLine();
            }
        }

        public void Dispose()
        {
            this.listener.Stop();
        }

        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = this.listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }

                Task.Run(() => this.Answer(client));
            }
        }

        private void Answer(TcpClient client)
        {
            using (client)
            using (SslStream ssl = new SslStream(client.GetStream()))
            {
                try
                {
                    ssl.AuthenticateAsServer(this.Certificate, false, SslProtocols.Tls12, false);

                    StreamReader request = new StreamReader(ssl, Encoding.ASCII);
                    while (!string.IsNullOrEmpty(request.ReadLine())) { }

                    string reading;
                    lock (this.readings)
                        reading = this.readings.Count == 0 ? null : this.readings[Math.Min(this.served++, this.readings.Count - 1)];

                    byte[] body = Encoding.UTF8.GetBytes(reading ?? "no reading");
                    byte[] head = Encoding.ASCII.GetBytes((reading != null ? "HTTP/1.1 200 OK" : "HTTP/1.1 503 Service Unavailable") +
                        "\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                    ssl.Write(head, 0, head.Length);
                    ssl.Write(body, 0, body.Length);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e.Message);
                }
            }
        }
    }
}
