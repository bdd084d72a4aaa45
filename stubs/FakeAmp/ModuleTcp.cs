// FakeAmp: a stand-in for the amplifiers' Ethernet module and its MAG-NET bus, for tests and
// trials. It is not the real device. This file holds the bus side: MAG-NET frames over TCP.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace FakeAmp
{
    public partial class Module
    {
        private static readonly byte[] Head = Encoding.ASCII.GetBytes("MAG-NET");

        /// <summary>AmpModeEnum of TCPnetDevice.cs:393-398, by the names the "in" macro sends.</summary>
        private static readonly Dictionary<string, int> AmpModes = new Dictionary<string, int>
        {
            { "a20", 0x0200 }, { "a21", 0x0201 }, { "a40", 0x0400 }, { "a51", 0x0501 }, { "a71", 0x0701 }, { "a16", 0x0800 },
            { "d20", 0x4200 }, { "d21", 0x4201 }, { "d40", 0x4400 }, { "d51", 0x4501 }, { "d71", 0x4701 }, { "d16", 0x4800 },
            { "x20", 0x8200 }, { "x21", 0x8201 }, { "x40", 0x8400 }, { "x51", 0x8501 }, { "x71", 0x8701 }, { "x16", 0x8800 }
        };

        /// <summary>
        /// The amplifier whose terminal payload each connection streams, from a T request in
        /// stream mode (byte 16 = 0) until one in single mode. The code leaves the device's rate
        /// open; TermRecever waits 100 ms for each frame, so one goes every StreamMs.
        /// </summary>
        private readonly Dictionary<Socket, Amplifier> streams = new Dictionary<Socket, Amplifier>();
        public const int StreamMs = 40;

        /// <summary>An answer frame and how long to wait before sending it.</summary>
        public struct Reply
        {
            public byte[] Frame;
            public int DelayMs;
        }

        private void Serve(Socket s, int port)
        {
            string where = "tcp:" + port + " " + s.RemoteEndPoint;
            var buf = new List<byte>();
            var chunk = new byte[4096];
            DateTime streamed = DateTime.Now;
            try
            {
                while (running)
                {
                    Amplifier stream;
                    lock (streams)
                        streams.TryGetValue(s, out stream);
                    if (stream != null && (DateTime.Now - streamed).TotalMilliseconds >= StreamMs)
                    {
                        byte[] t;
                        lock (Sync)
                            t = Frame(stream, 'T', 0, stream.Terminal());
                        s.Send(t);
                        Log("out", where, t, t.Length);
                        streamed = DateTime.Now;
                    }
                    if (!s.Poll(50000, SelectMode.SelectRead))
                    {
                        // A lone "MAG-" that stayed alone for 50 ms is the keep-alive.
                        if (buf.Count == 4 && Starts(buf, 4))
                        {
                            Log("in", where, buf.ToArray(), 4);
                            buf.Clear();
                        }
                        continue;
                    }
                    int n = s.Receive(chunk);
                    if (n <= 0)
                        break;
                    buf.AddRange(chunk.Take(n));
                    int used;
                    while (buf.Count > 0 && (used = Next(buf, s, where)) > 0)
                        buf.RemoveRange(0, used);
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            lock (connections)
                connections.Remove(s);
            lock (streams)
                streams.Remove(s);
            s.Close();
        }

        private static bool Starts(List<byte> buf, int n)
        {
            for (int i = 0; i < n; i++)
                if (i < buf.Count && buf[i] != Head[i])
                    return false;
            return true;
        }

        /// <summary>
        /// Takes one item from the start of the stream and answers it. Returns the number of bytes
        /// used, or 0 when more bytes are needed (protocol.md 2.3, stream parsing rule).
        /// </summary>
        private int Next(List<byte> buf, Socket s, string where)
        {
            if (!Starts(buf, Math.Min(4, buf.Count)))
            {
                Note("tcp dropped byte " + buf[0].ToString("x2"));
                return 1;
            }
            if (!Starts(buf, Math.Min(7, buf.Count)))
            {
                // "MAG-" not followed by "NET": the keep-alive, ignored.
                Log("in", where, buf.ToArray(), 4);
                return 4;
            }
            if (buf.Count < 8)
                return 0;
            if (buf[7] == 0x01)
            {
                if (buf.Count < 12)
                    return 0;
                int total = 18 + (buf[9] == 'R' ? 0 : buf[11]);
                if (buf.Count < total)
                    return 0;
                byte[] frame = buf.GetRange(0, total).ToArray();
                Log("in", where, frame, total);
                List<Reply> replies;
                lock (Sync)
                    replies = Answer(frame);
                if (frame[9] == 'T')
                    lock (streams)
                        streams[s] = frame[16] == 0 ? Amplifiers.FirstOrDefault(a => a.Id == frame[8]) : null;
                foreach (var r in replies)
                {
                    if (r.DelayMs > 0)
                        Thread.Sleep(r.DelayMs);
                    s.Send(r.Frame);                // one socket write per frame
                    Log("out", where, r.Frame, r.Frame.Length);
                }
                return total;
            }
            if (buf[7] == '.')
            {
                // Text macro: ends with '\', or with 0A 0D (the cinema-mode macro).
                int end = -1;
                for (int i = 8; i < buf.Count && end < 0; i++)
                    if (buf[i] == '\\' || buf[i] == 0x0A)
                        end = i;
                if (end < 0)
                    return buf.Count > 64 ? 1 : 0;
                int used = end + 1;
                if (buf[end] == 0x0A && used < buf.Count && buf[used] == 0x0D)
                    used++;
                byte[] text = buf.GetRange(0, used).ToArray();
                Log("in", where, text, used);
                lock (Sync)
                    Macro(Encoding.ASCII.GetString(text, 8, end - 8));
                return used;
            }
            Note("tcp dropped byte " + buf[0].ToString("x2"));
            return 1;
        }

        /// <summary>
        /// Answers one binary frame (protocol.md 2.3-2.5). Call with Sync held. A frame for an id
        /// nobody on the bus has gets no answer, like an absent device.
        /// </summary>
        public List<Reply> Answer(byte[] f)
        {
            var replies = new List<Reply>();
            int id = f[8];
            char cmd = (char)f[9];
            int len = f[11];
            byte chip = f[12];
            int addr = f[13] << 8 | f[14];
            byte block = f[15];
            if (cmd == 'X')
            {
                foreach (var a in Amplifiers)
                    a.Id = Amplifier.Unaddressed;
                return replies;
            }
            if (id == Amplifier.Unaddressed)
            {
                // Id assignment (TCPnetSafeload.cs:579-613): the first amplifier still without an
                // id takes it. The answer waits AckDelayMs so the program, which derives its next
                // wait from this answer's delay, can hear the next amplifier. Any other frame to
                // id 0x80 is ignored (stand-in choice).
                Amplifier free = Amplifiers.FirstOrDefault(a => a.Id == Amplifier.Unaddressed);
                if (cmd == 'W' && chip == Amplifier.ChipEeprom && addr == Amplifier.AddrId && len == 1 && free != null)
                {
                    free.Eeprom[Amplifier.AddrId] = f[16];
                    free.Id = f[16];
                    replies.Add(new Reply { Frame = Frame(free, 'W', block, new byte[1]), DelayMs = Options.AckDelayMs });
                }
                return replies;
            }
            Amplifier amp = Amplifiers.FirstOrDefault(a => a.Id == id);
            if (amp == null)
                return replies;
            if (amp.BootLoader)
            {
                byte[] answer = amp.Boot(cmd, chip, addr, len, f, t => Note("amp " + amp.Id + ": " + t));
                if (answer != null)
                    replies.Add(new Reply { Frame = Frame(amp, cmd, block, answer) });
                return replies;
            }
            byte error;
            switch (cmd)
            {
                case 'R':
                    {
                        byte[] data = amp.Read(chip, addr, len, out error);
                        replies.Add(new Reply { Frame = data != null ? Frame(amp, 'R', block, data) : Frame(amp, 'F', block, new[] { error }) });
                    }
                    break;
                case 'W':
                    {
                        var data = new byte[len];
                        Array.Copy(f, 16, data, 0, len);
                        error = amp.Write(chip, addr, data, t => Note("amp " + amp.Id + ": " + t));
                        // The acknowledgement's data byte is not read by the program; 00 (stand-in choice).
                        // None when the write started the boot loader.
                        if (!amp.BootLoader)
                            replies.Add(new Reply { Frame = error == 0 ? Frame(amp, 'W', block, new byte[1]) : Frame(amp, 'F', block, new[] { error }) });
                    }
                    break;
                case 'S':
                    replies.Add(new Reply { Frame = Frame(amp, 'S', block, Encoding.ASCII.GetBytes(amp.Model)) });
                    break;
                case 'T':
                    // Single and Streem both get one answer now; a Streem request also starts the
                    // stream (Serve, streams).
                    replies.Add(new Reply { Frame = Frame(amp, 'T', block, amp.Terminal()) });
                    break;
                default:
                    Note("tcp ignored: command " + ((byte)cmd).ToString("x2"));
                    break;
            }
            return replies;
        }

        /// <summary>
        /// Answer frame (protocol.md 2.4): header, source id, target 00, HW, FW, serial, command,
        /// block (echo of request byte 15), length, data, 0A 0D.
        /// </summary>
        public static byte[] Frame(Amplifier amp, char cmd, byte block, byte[] data)
        {
            var a = new byte[23 + data.Length];
            Array.Copy(Head, a, 7);
            a[7] = 0x01;
            a[8] = (byte)amp.Id;
            a[9] = 0x00;
            a[10] = amp.Hw;
            a[11] = amp.Fw;
            Array.Copy(amp.Serial, 0, a, 12, 6);
            a[18] = (byte)cmd;
            a[19] = block;
            a[20] = (byte)data.Length;
            Array.Copy(data, 0, a, 21, data.Length);
            a[21 + data.Length] = 0x0A;
            a[22 + data.Length] = 0x0D;
            return a;
        }

        /// <summary>
        /// Text macros (protocol.md 2.7). They carry no id, so they act on every amplifier; none is
        /// answered. Call with Sync held.
        /// </summary>
        public void Macro(string text)
        {
            string[] p = text.Trim().Split(' ');
            string arg = p.Length > 1 ? p[1] : "";
            int v, mode;
            bool num = int.TryParse(arg, out v);
            bool known = AmpModes.TryGetValue(arg, out mode);
            foreach (var a in Amplifiers)
            {
                switch (p[0])
                {
                    case "fader":                               // master volume, EEPROM 0x2230
                        if (num && v >= 0 && v <= 100)
                            a.Eeprom[Amplifier.AddrVolume] = (byte)v;
                        break;
                    case "standby":                             // control register bit 2
                        if (num)
                            a.Xmega[Amplifier.XmegaControl] = (byte)(v != 0 ? a.Xmega[0] | 0x04 : a.Xmega[0] & ~0x04);
                        break;
                    case "mute":                                // bits 0 and 1 are "mute off"
                        if (num)
                            a.Xmega[Amplifier.XmegaControl] = (byte)(v != 0 ? a.Xmega[0] & ~0x03 : a.Xmega[0] | 0x03);
                        break;
                    case "cmode":                               // status register bit 1 = cinema mode
                        if (num)
                            a.Xmega[Amplifier.XmegaStatus] = (byte)(v != 0 ? a.Xmega[2] | 0x02 : a.Xmega[2] & ~0x02);
                        break;
                    case "in":                                  // amp mode, XMEGA 6-7 big-endian
                        if (known)
                        {
                            a.Xmega[Amplifier.XmegaAmpMode] = (byte)(mode >> 8);
                            a.Xmega[Amplifier.XmegaAmpMode + 1] = (byte)mode;
                        }
                        break;
                    default:
                        Note("macro ignored: " + text);
                        return;
                }
            }
        }
    }
}
