// FakeAmp: a stand-in for the amplifiers' Ethernet module and its MAG-NET bus, for tests and
// trials. It is not the real device. This file holds the start options (command line or code).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace FakeAmp
{
    /// <summary>
    /// Start options. Parse reads the same arguments as the command line, so a test can build a
    /// Module from the text it would pass to FakeAmp.exe.
    /// </summary>
    public class Options
    {
        public int Devices = 2;
        public string Name = "MAG-DC";
        public byte[] Mac = { 0x02, 0x00, 0x00, 0x00, 0x00, 0x01 };
        public string Model = "DC600";
        public int ModelCode = 1;
        public int Hw = 1;
        public int Fw = 2;
        /// <summary>Serial bytes 1..5 of amplifier 0; byte 0 is always the model code. Amplifier i adds i to the last byte.</summary>
        public byte[] Serial = { 0, 0, 0, 0, 1 };
        /// <summary>The IP address the module reports (search answer, Basic pack StaticIP).</summary>
        public string Ip = "127.0.0.1";
        public string Room = "Room1";
        public string TcpBind = "0.0.0.0";
        public List<int> TcpPorts = new List<int>();
        public bool Udp = true;
        public string UdpBind = "0.0.0.0";
        public int UdpPort = 1500;
        public int AckDelayMs = 15;
        public string LogFile;

        public const string Usage =
            "FakeAmp.exe [--devices N] [--name MAG-DC|MAG-TDC] [--mac 02:00:00:00:00:01] [--model DC600]\n" +
            "            [--model-code 1] [--hw 1] [--fw 2] [--serial 0000000001] [--ip 127.0.0.1] [--room Room1]\n" +
            "            [--tcp [ADDR:]PORT]... [--udp ADDR:PORT | --no-udp] [--ack-delay-ms 15] [--log FILE]";

        /// <summary>
        /// TCP ports to listen on: the --tcp ports, else 8234 for MAG-DC and 8235 for MAG-TDC (the
        /// program's AmpTypes values).
        /// </summary>
        public int[] Ports
        {
            get
            {
                if (TcpPorts.Count > 0)
                    return TcpPorts.ToArray();
                return new[] { Name.ToUpperInvariant() == "MAG-TDC" ? 8235 : 8234 };
            }
        }

        public static Options Parse(string[] args)
        {
            var o = new Options();
            for (int i = 0; i < args.Length; i++)
            {
                string key = args[i];
                if (key == "--no-udp")
                {
                    o.Udp = false;
                    continue;
                }
                if (i + 1 >= args.Length)
                    throw new ArgumentException("missing value for " + key);
                string v = args[++i];
                switch (key)
                {
                    case "--devices": o.Devices = Int(v, 1, 40); break;
                    case "--name": o.Name = v; break;
                    case "--mac": o.Mac = Hex(v, 6); break;
                    case "--model": o.Model = v; break;
                    case "--model-code": o.ModelCode = Int(v, 0, 255); break;
                    case "--hw": o.Hw = Int(v, 0, 255); break;
                    case "--fw": o.Fw = Int(v, 0, 255); break;
                    case "--serial": o.Serial = Hex(v, 5); break;
                    case "--ip": o.Ip = v; System.Net.IPAddress.Parse(v); break;
                    case "--room": o.Room = v; break;
                    case "--tcp":
                        {
                            int c = v.LastIndexOf(':');
                            if (c >= 0)
                            {
                                o.TcpBind = v.Substring(0, c);
                                v = v.Substring(c + 1);
                            }
                            o.TcpPorts.Add(Int(v, 1, 65535));
                        }
                        break;
                    case "--udp":
                        {
                            int c = v.LastIndexOf(':');
                            if (c >= 0)
                            {
                                o.UdpBind = v.Substring(0, c);
                                v = v.Substring(c + 1);
                            }
                            o.UdpPort = Int(v, 1, 65535);
                            o.Udp = true;
                        }
                        break;
                    case "--ack-delay-ms": o.AckDelayMs = Int(v, 0, 10000); break;
                    case "--log": o.LogFile = v; break;
                    default: throw new ArgumentException("unknown option " + key);
                }
            }
            if (o.Name.Length > 14)
                throw new ArgumentException("--name is at most 14 characters");
            if (o.Model.Length > 255)
                throw new ArgumentException("--model is at most 255 characters");
            return o;
        }

        private static int Int(string v, int min, int max)
        {
            int n = v.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? int.Parse(v.Substring(2), NumberStyles.HexNumber)
                : int.Parse(v, CultureInfo.InvariantCulture);
            if (n < min || n > max)
                throw new ArgumentException(v + " is outside " + min + ".." + max);
            return n;
        }

        /// <summary>Hex bytes, with or without ':' or '-' between them, e.g. 02:00:00:00:00:01.</summary>
        private static byte[] Hex(string v, int count)
        {
            v = v.Replace(":", "").Replace("-", "");
            if (v.Length != count * 2)
                throw new ArgumentException(v + " must be " + count + " hex bytes");
            var b = new byte[count];
            for (int i = 0; i < count; i++)
                b[i] = byte.Parse(v.Substring(i * 2, 2), NumberStyles.HexNumber);
            return b;
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append("devices ").Append(Devices).Append(", name ").Append(Name).Append(", model ").Append(Model);
            sb.Append(" (code ").Append(ModelCode).Append(", hw ").Append(Hw).Append(", fw ").Append(Fw).Append(")");
            sb.Append(", mac ").Append(BitConverter.ToString(Mac).Replace('-', ':')).Append(", ip ").Append(Ip);
            return sb.ToString();
        }
    }
}
