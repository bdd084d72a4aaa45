// FakeAmp: a stand-in for the amplifiers' Ethernet module and its MAG-NET bus, for tests and
// trials. It is not the real device. This file holds the module's UDP side (port 1500, "S2").
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace FakeAmp
{
    public partial class Module
    {
        public const byte UdpSearch = 0x01, UdpReset = 0x02, UdpRead = 0x03, UdpStorage = 0x04;
        public const byte UdpWriteBasic = 0x05, UdpWritePort = 0x06, UdpWriteCloud = 0x0C;
        public const byte StatusOk = 0x4B, StatusLogin = 0x50;

        private void UdpLoop()
        {
            var buffer = new byte[2048];
            Socket s = udp;
            while (running)
            {
                if (!s.Poll(100000, SelectMode.SelectRead))
                    continue;
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int n;
                try
                {
                    n = s.ReceiveFrom(buffer, ref from);
                }
                catch (SocketException)
                {
                    continue;
                }
                var request = new byte[n];
                Array.Copy(buffer, request, n);
                string where = "udp " + from;
                Log("in", where, request, n);
                List<byte[]> answers;
                lock (Sync)
                    answers = UdpAnswer(request);
                // Unicast to the sender's endpoint, one datagram per answer, in order.
                foreach (var a in answers)
                {
                    try
                    {
                        s.SendTo(a, from);
                        Log("out", where, a, a.Length);
                    }
                    catch (SocketException e)
                    {
                        Note("udp send to " + from + " failed: " + e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Answers one datagram (protocol.md 1.3-1.5). The frame length is the datagram length:
        /// the program does not always set byte 1. Frames with a bad checksum, another MAC or an
        /// unknown command get no answer (stand-in choice: the plainest).
        /// </summary>
        public List<byte[]> UdpAnswer(byte[] f)
        {
            var answers = new List<byte[]>();
            if (f.Length < 4 || f[0] != 0xFF)
            {
                Note("udp ignored: not a 0xFF frame");
                return answers;
            }
            byte sum = 0;
            for (int i = 1; i < f.Length - 1; i++)
                sum += f[i];
            if (sum != f[f.Length - 1])
            {
                Note("udp ignored: bad checksum");
                return answers;
            }
            byte cmd = f[2];
            if (cmd == UdpSearch)
            {
                answers.Add(SearchAnswer());
                return answers;
            }
            if (f.Length < 22 || !Same(f, 3, Basic, BasicMac, 6))
                return answers;
            if (!Same(f, 9, Basic, BasicUser, 12))
            {
                // Same 4-byte status layout as the other answers (UDPnet.cs:38, 549-558).
                answers.Add(Status(cmd, StatusLogin));
                return answers;
            }
            switch (cmd)
            {
                case UdpRead:
                    {
                        // Basic and Port-1 in one datagram of 130, then Cloud in one of 50 (UDPnet.cs:1170-1184).
                        var first = new byte[BasicSize + PortSize];
                        Array.Copy(Basic, first, BasicSize);
                        Array.Copy(Port, 0, first, BasicSize, PortSize);
                        answers.Add(first);
                        answers.Add((byte[])Cloud.Clone());
                    }
                    break;
                case UdpWriteBasic:
                    if (Store(f, Basic))
                        answers.Add(Status(cmd, StatusOk));
                    break;
                case UdpWritePort:
                    if (Store(f, Port))
                        answers.Add(Status(cmd, StatusOk));
                    break;
                case UdpWriteCloud:
                    if (Store(f, Cloud))
                        answers.Add(Status(cmd, StatusOk));
                    break;
                case UdpReset:
                    // The packs already hold the new settings; a reset changes nothing else here
                    // and TCP connections stay open (stand-in choice).
                    answers.Add(Status(cmd, StatusOk));
                    Note("module reset");
                    break;
                case UdpStorage:
                    // Nothing is kept beyond the process; storage only answers (stand-in choice).
                    answers.Add(Status(cmd, StatusOk));
                    break;
                default:
                    Note("udp ignored: command " + cmd.ToString("x2"));
                    break;
            }
            return answers;
        }

        /// <summary>
        /// 36 bytes from the packs: IP (Basic StaticIP, stored reversed) at 5, MAC at 9, module name
        /// at 19 (14 bytes + 2 zero). Bytes 0-4 and 15-18 are not read by the program (stand-in
        /// choice: FF 21 01 00 00 and zeros); byte 35 is the checksum of bytes 1..34.
        /// </summary>
        public byte[] SearchAnswer()
        {
            var a = new byte[36];
            a[0] = 0xFF;
            a[1] = 0x21;
            a[2] = UdpSearch;
            for (int i = 0; i < 4; i++)
                a[5 + i] = Basic[BasicStaticIp + 3 - i];
            Array.Copy(Basic, BasicMac, a, 9, 6);
            Array.Copy(Basic, BasicModName, a, 19, 14);
            byte sum = 0;
            for (int i = 1; i < 35; i++)
                sum += a[i];
            a[35] = sum;
            return a;
        }

        /// <summary>Copies the pack that follows MAC, login and password (offset 21) into memory.</summary>
        private bool Store(byte[] f, byte[] pack)
        {
            if (f.Length - 22 < pack.Length)
            {
                Note("udp ignored: pack too short");
                return false;
            }
            Array.Copy(f, 21, pack, 0, pack.Length);
            return true;
        }

        private static byte[] Status(byte cmd, byte status)
        {
            return new byte[] { 0xFF, 0x01, cmd, status };
        }

        private static bool Same(byte[] a, int ao, byte[] b, int bo, int n)
        {
            for (int i = 0; i < n; i++)
                if (a[ao + i] != b[bo + i])
                    return false;
            return true;
        }
    }
}
