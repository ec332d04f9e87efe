// Stands in for the Windows Net.TCP Port Sharing Service, a Windows facility that Mono lacks (its
// net.tcp listener takes the port for itself alone). The service hosts of one process share one
// port: the stand-in listens on it and hands each connection, by the via address of its .NET
// Message Framing preamble, to the loopback port of the endpoint registered for that path.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NetTcpPortSharing
{
    /// <summary>
    /// Shares net.tcp ports among the endpoints of this process.
    /// </summary>
    public static class PortSharing
    {
        private static readonly Dictionary<int, Dictionary<string, int>> s_Ports = new Dictionary<int, Dictionary<string, int>>();

        /// <summary>
        /// Registers an endpoint's address; returns the loopback address its host is to listen on.
        /// The shared port is opened on the first registration for it.
        /// </summary>
        public static Uri Share(Uri Address)
        {
            lock (s_Ports)
            {
                if (!s_Ports.TryGetValue(Address.Port, out Dictionary<string, int> Routes))
                {
                    var Listener = new TcpListener(IPAddress.Any, Address.Port);
                    Listener.Start();
                    s_Ports.Add(Address.Port, Routes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase));
                    new Thread(() => AcceptLoop(Listener, Routes)) { IsBackground = true, Name = "NetTcpPortSharing" }.Start();
                }
                var Free = new TcpListener(IPAddress.Loopback, 0);
                Free.Start();
                int Port = ((IPEndPoint)Free.LocalEndpoint).Port;
                Free.Stop();
                lock (Routes) Routes[Address.AbsolutePath] = Port;
                return new Uri(string.Format("net.tcp://127.0.0.1:{0}{1}", Port, Address.AbsolutePath));
            }
        }

        private static void AcceptLoop(TcpListener Listener, Dictionary<string, int> Routes)
        {
            while (true)
            {
                TcpClient Client = Listener.AcceptTcpClient();
                Task.Run(() => Forward(Client, Routes));
            }
        }

        // Reads the version and mode records and the via record (0x02, 7-bit encoded length,
        // UTF-8 URI), then passes the bytes read and the rest of the connection both ways.
        private static void Forward(TcpClient Client, Dictionary<string, int> Routes)
        {
            using (Client)
            {
                try
                {
                    NetworkStream In = Client.GetStream();
                    var Head = new MemoryStream();
                    byte[] Records = Read(In, Head, 6);
                    if (Records[0] != 0 || Records[3] != 1 || Records[5] != 2) return;
                    int Length = 0, Shift = 0, B;
                    do { B = Read(In, Head, 1)[0]; Length |= (B & 0x7F) << Shift; Shift += 7; } while ((B & 0x80) != 0);
                    string Path = new Uri(Encoding.UTF8.GetString(Read(In, Head, Length))).AbsolutePath;
                    int Port;
                    lock (Routes) if (!Routes.TryGetValue(Path, out Port)) return;
                    using (var Backend = new TcpClient("127.0.0.1", Port))
                    {
                        NetworkStream Out = Backend.GetStream();
                        Head.WriteTo(Out);
                        Task Up = Task.Run(() => { try { In.CopyTo(Out); Backend.Client.Shutdown(SocketShutdown.Send); } catch (Exception) { } });
                        try { Out.CopyTo(In); } catch (Exception) { }
                        Up.Wait(1000);
                    }
                }
                catch (Exception)
                {
                    // A connection that breaks off is dropped; the shared port stays open.
                }
            }
        }

        private static byte[] Read(Stream In, MemoryStream Head, int Count)
        {
            byte[] Bytes = new byte[Count];
            for (int Got = 0, N; Got < Count; Got += N)
                if ((N = In.Read(Bytes, Got, Count - Got)) == 0) throw new EndOfStreamException();
            Head.Write(Bytes, 0, Count);
            return Bytes;
        }
    }
}
