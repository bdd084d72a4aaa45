// FakeAmp: a stand-in for the amplifiers' Ethernet module and its MAG-NET bus, for tests and
// trials. It is not the real device. This file holds the Ethernet module: its packs, the
// amplifiers behind it, sockets, threads and the frame log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace FakeAmp
{
    /// <summary>
    /// The Ethernet module (UDP discovery and settings on port 1500) and the MAG-NET bus behind it
    /// (TCP). Start opens the sockets, Stop closes them all so a new Module can use the same ports.
    /// </summary>
    public partial class Module
    {
        public const int BasicSize = 67, PortSize = 63, CloudSize = 50;

        // Pack offsets (UDPnet.cs:1363-1543, protocol.md 1.6).
        public const int BasicStaticIp = 9, BasicGateway = 13, BasicMask = 17, BasicModName = 21;
        public const int BasicUser = 37, BasicPassword = 43, BasicMac = 53;
        public const int PortTelnetLocalPort = 12, PortWorkMode = 51, CloudDeviceId = 2;

        public readonly Options Options;
        public readonly byte[] Basic = new byte[BasicSize];
        public readonly byte[] Port = new byte[PortSize];
        public readonly byte[] Cloud = new byte[CloudSize];
        public readonly List<Amplifier> Amplifiers = new List<Amplifier>();
        /// <summary>Lock held around every access to the packs and the amplifiers' memory.</summary>
        public readonly object Sync = new object();

        private volatile bool running;
        private readonly List<Socket> listeners = new List<Socket>();
        private readonly List<Socket> connections = new List<Socket>();
        private readonly List<Thread> threads = new List<Thread>();
        private Socket udp;
        private StreamWriter log;

        public Module(Options options)
        {
            Options = options;
            for (int i = 0; i < options.Devices; i++)
                Amplifiers.Add(new Amplifier(options, i));

            byte[] ip = IPAddress.Parse(options.Ip).GetAddressBytes();
            PutReversed(Basic, BasicStaticIp, ip);
            PutReversed(Basic, BasicMask, new byte[] { 255, 255, 255, 0 });   // gateway stays 0.0.0.0
            byte[] name = Encoding.ASCII.GetBytes(options.Name);
            Array.Copy(name, 0, Basic, BasicModName, name.Length);
            Array.Copy(Encoding.ASCII.GetBytes("admin"), 0, Basic, BasicUser, 5);
            Array.Copy(Encoding.ASCII.GetBytes("pass"), 0, Basic, BasicPassword, 4);
            Array.Copy(options.Mac, 0, Basic, BasicMac, 6);
            Port[PortTelnetLocalPort] = (byte)(options.Ports[0] >> 8);
            Port[PortTelnetLocalPort + 1] = (byte)options.Ports[0];
            Port[PortWorkMode] = 3;                                        // TCP_Server
            byte[] room = Encoding.UTF8.GetBytes(options.Room);
            Array.Copy(room, 0, Cloud, CloudDeviceId, Math.Min(room.Length, 20));
        }

        private static void PutReversed(byte[] pack, int offset, byte[] ip)
        {
            for (int i = 0; i < 4; i++)
                pack[offset + i] = ip[3 - i];
        }

        /// <summary>Text for the one stdout line: what is listening where.</summary>
        public string Endpoints
        {
            get
            {
                var sb = new StringBuilder();
                foreach (int p in Options.Ports)
                    sb.Append("tcp ").Append(Options.TcpBind).Append(':').Append(p).Append(' ');
                if (Options.Udp)
                    sb.Append("udp ").Append(Options.UdpBind).Append(':').Append(Options.UdpPort);
                return sb.ToString().Trim();
            }
        }

        public void Start()
        {
            if (running)
                return;
            if (Options.LogFile != null)
                log = new StreamWriter(Options.LogFile, true, new UTF8Encoding(false)) { AutoFlush = true };
            running = true;
            try
            {
                foreach (int p in Options.Ports)
                {
                    var l = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    l.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    l.Bind(new IPEndPoint(IPAddress.Parse(Options.TcpBind), p));
                    l.Listen(16);
                    lock (listeners)
                        listeners.Add(l);
                    Run("accept " + p, () => AcceptLoop(l, p));
                }
                if (Options.Udp)
                {
                    udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    udp.EnableBroadcast = true;
                    udp.Bind(new IPEndPoint(IPAddress.Parse(Options.UdpBind), Options.UdpPort));
                    Run("udp", UdpLoop);
                }
            }
            catch
            {
                Stop();
                throw;
            }
        }

        /// <summary>Closes every socket and waits for the threads, so the ports are free again.</summary>
        public void Stop()
        {
            running = false;
            lock (listeners)
            {
                foreach (var l in listeners)
                    l.Close();
                listeners.Clear();
            }
            lock (connections)
            {
                foreach (var c in connections)
                    c.Close();
                connections.Clear();
            }
            if (udp != null)
                udp.Close();
            udp = null;
            Thread[] all;
            lock (threads)
            {
                all = threads.ToArray();
                threads.Clear();
            }
            foreach (var t in all)
                if (t != Thread.CurrentThread)
                    t.Join(2000);
            lock (Sync)
            {
                if (log != null)
                    log.Dispose();
                log = null;
            }
        }

        private void Run(string name, ThreadStart body)
        {
            var t = new Thread(() =>
            {
                try
                {
                    body();
                }
                catch (Exception e)
                {
                    if (running)
                        Note(name + " stopped: " + e.Message);
                }
            });
            t.Name = "FakeAmp " + name;
            t.IsBackground = true;
            lock (threads)
                threads.Add(t);
            t.Start();
        }

        private void AcceptLoop(Socket listener, int port)
        {
            while (running)
            {
                // Poll with a timeout so Stop is seen even where Close does not wake a blocked Accept.
                if (!listener.Poll(100000, SelectMode.SelectRead))
                    continue;
                Socket c = listener.Accept();
                c.NoDelay = true;
                lock (connections)
                    connections.Add(c);
                Run("tcp " + c.RemoteEndPoint, () => Serve(c, port));
            }
        }

        /// <summary>One line per frame: time, direction, where, hex.</summary>
        internal void Log(string dir, string where, byte[] data, int count)
        {
            lock (Sync)
            {
                if (log == null)
                    return;
                var sb = new StringBuilder();
                sb.Append(DateTime.Now.ToString("HH:mm:ss.fff")).Append(' ').Append(dir).Append(' ').Append(where).Append(' ');
                for (int i = 0; i < count; i++)
                    sb.Append(data[i].ToString("x2")).Append(i + 1 < count ? " " : "");
                log.WriteLine(sb.ToString());
            }
        }

        /// <summary>A free-text log line (side effects, ignored input).</summary>
        internal void Note(string text)
        {
            lock (Sync)
            {
                if (log != null)
                    log.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " note " + text);
            }
        }
    }
}
