// Stand-in for NIST's daytime service (RFC 867 over TCP). It listens on loopback only and answers each
// connection with one line in NIST's format, taken from this machine's clock, then closes it.
// Run it as "TimeServer.exe PORT" (port 0 picks a free one; the port is printed).
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TimeServer
{
    public class DaytimeServer : IDisposable
    {
        private readonly TcpListener listener;

        public DaytimeServer(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        // NIST's line: modified Julian day, date, time, then the service's status fields.
        private static string Line(DateTime utc)
        {
            int modifiedJulianDay = (int)(utc.Date - new DateTime(1858, 11, 17)).TotalDays;
            return "\n" + modifiedJulianDay + " " + utc.ToString("yy-MM-dd HH:mm:ss") + " 00 0 0   0.0 UTC(NIST) * \n";
        }

        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                using (client)
                {
                    byte[] line = Encoding.ASCII.GetBytes(Line(DateTime.UtcNow));
                    client.GetStream().Write(line, 0, line.Length);
                }
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }

        public static void Main(string[] args)
        {
            var server = new DaytimeServer(args.Length > 0 ? int.Parse(args[0]) : 13);
            Console.WriteLine(server.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
