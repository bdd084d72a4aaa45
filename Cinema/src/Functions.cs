using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Cinema
{
    /// <summary>
    /// Byte, text and range helpers. Every method that returns an array returns a new one and
    /// leaves its arguments as they were.
    /// </summary>
    public static class Functions
    {
        public static byte[] Cut(byte[] data, int start, int length)
        {
            byte[] ret = new byte[length];
            Array.Copy(data, start, ret, 0, length);
            return ret;
        }

        public static byte[] Cut(byte[] data, int start)
        {
            return Cut(data, start, data.Length - start);
        }

        /// <summary>
        /// Writes src into a copy of target at offset; the copy grows when src runs past its end.
        /// </summary>
        public static byte[] Update(byte[] target, byte[] src, int offset)
        {
            byte[] ret = new byte[Math.Max(target.Length, offset + src.Length)];
            Array.Copy(target, ret, target.Length);
            Array.Copy(src, 0, ret, offset, src.Length);
            return ret;
        }

        public static byte[] Update(byte[] target, byte[] src)
        {
            return Update(target, src, 0);
        }

        public static byte[] BytesAdd(byte[] a, byte[] b)
        {
            return a.Concat(b).ToArray();
        }

        public static byte[] Concatenate(List<byte[]> parts)
        {
            return parts.SelectMany(p => p).ToArray();
        }

        public static byte[] BytesReverse(byte[] data)
        {
            return data.Reverse().ToArray();
        }

        /// <summary>
        /// The first byte is the most significant unless lowFirst is set.
        /// </summary>
        public static int BytesToInt(byte[] data, bool lowFirst)
        {
            int ret = 0;
            foreach (byte b in lowFirst ? data.Reverse() : data)
                ret = (ret << 8) | b;
            return ret;
        }

        private static byte[] IntToNBytes(long value, int n)
        {
            byte[] ret = new byte[n];
            for (int i = n - 1; i >= 0; i--, value >>= 8)
                ret[i] = (byte)value;
            return ret;
        }

        public static byte[] IntTo2Bytes(int value) { return IntToNBytes(value, 2); }
        public static byte[] IntTo4Bytes(int value) { return IntToNBytes(value, 4); }
        public static byte[] IntTo5Bytes(int value) { return IntToNBytes(value, 5); }

        public static byte HighByte(int value) { return (byte)(value >> 8); }
        public static byte LowByte(int value) { return (byte)value; }

        /// <summary>
        /// Adds add to a multi-byte number and keeps its length.
        /// </summary>
        public static byte[] Summ(byte[] value, bool lowFirst, int add)
        {
            byte[] ret = IntToNBytes(BytesToInt(value, lowFirst) + add, value.Length);
            return lowFirst ? BytesReverse(ret) : ret;
        }

        public static bool GetBit(byte b, int bit)
        {
            return (b & (1 << bit)) != 0;
        }

        public static byte SetBit(byte b, int bit, bool on)
        {
            return (byte)(on ? b | (1 << bit) : b & ~(1 << bit));
        }

        public static bool EqualBytes(byte[] a, byte[] b)
        {
            return a != null && b != null && a.SequenceEqual(b);
        }

        /// <summary>
        /// First index of pattern in data, or -1.
        /// </summary>
        public static int IndexOf(byte[] data, byte[] pattern)
        {
            for (int i = 0; i + pattern.Length <= data.Length; i++)
                if (Cut(data, i, pattern.Length).SequenceEqual(pattern))
                    return i;
            return -1;
        }

        /// <summary>
        /// Two hex digits and a space per byte: "4D 41 47".
        /// </summary>
        public static string BytesToHex(byte[] data)
        {
            return data == null ? "" : BitConverter.ToString(data).Replace('-', ' ');
        }

        public static byte Str2ToByte(string hex)
        {
            return Convert.ToByte(hex, 16);
        }

        public static string IntToFormatHex(int value)
        {
            return "0x" + value.ToString("X4");
        }

        public static string BytesToIntelHex(byte[] data)
        {
            return BitConverter.ToString(data).Replace("-", "");
        }

        public static byte[] IntelHexToBytes(string hex)
        {
            byte[] ret = new byte[hex.Length / 2];
            for (int i = 0; i < ret.Length; i++)
                ret[i] = Str2ToByte(hex.Substring(i * 2, 2));
            return ret;
        }

        /// <summary>
        /// The DSP's 5.23 fixed point, most significant byte first: 00 80 00 00 is 1.0.
        /// </summary>
        public static double BytesToDouble5_23(byte[] data)
        {
            return BytesToInt(data, false) / (double)(1 << 23);
        }

        public static string DoubleToStr5_23(double value)
        {
            return BytesToIntelHex(IntTo4Bytes((int)Math.Round(value * (1 << 23))));
        }

        /// <summary>
        /// Gain in dB as the DSP's linear 5.23 word, most significant byte first.
        /// </summary>
        public static byte[] VolumeTo4Bytes(float db)
        {
            return IntTo4Bytes((int)Math.Round(Math.Pow(10, db / 20) * (1 << 23)));
        }

        /// <summary>
        /// Inverse of VolumeTo4Bytes for a word given low byte first, as callers pass a device read
        /// through BytesReverse.
        /// </summary>
        public static float BytesToVolume(byte[] data)
        {
            double lin = BytesToInt(data, true) / (double)(1 << 23);
            return (float)Math.Round(20 * Math.Log10(lin), 1);
        }

        public static string BytesToIP(byte[] ip)
        {
            return string.Join(".", ip.Select(b => b.ToString()));
        }

        public static string BytesToMac(byte[] mac)
        {
            return BitConverter.ToString(mac).Replace('-', ':');
        }

        /// <summary>
        /// Name for comparisons: upper case, without spaces and pad bytes (0x00, 0xFF).
        /// </summary>
        public static string StrFiltr(string text)
        {
            return new string(text.Where(c => !char.IsWhiteSpace(c) && c != '\0' && c != (char)0xFF).ToArray()).ToUpperInvariant();
        }

        /// <summary>
        /// Text cut by whole characters until its UTF-8 bytes fit in maxBytes (a Cyrillic letter
        /// takes 2), for the length-byte + UTF-8 name blocks of the amplifier.
        /// </summary>
        public static string CutUtf8(string text, int maxBytes)
        {
            while (Encoding.UTF8.GetByteCount(text) > maxBytes)
                text = text.Substring(0, text.Length - 1);
            return text;
        }

        /// <summary>
        /// Name for keyword tests: upper-case letters and digits only.
        /// </summary>
        public static string Cleen(string text)
        {
            return new string(text.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        }

        public static string[] ArrayFloatToString(float[] values)
        {
            return values.Select(v => v.ToString()).ToArray();
        }

        public static bool IsDigit(Keys key)
        {
            return (key >= Keys.D0 && key <= Keys.D9) || (key >= Keys.NumPad0 && key <= Keys.NumPad9);
        }

        public static int Percent(int part, int total)
        {
            return total == 0 ? 0 : part * 100 / total;
        }

        public static int Range(int value, int min, int max)
        {
            return Math.Min(Math.Max(value, min), max);
        }

        public static bool InRange(int value, int a, int b, bool inclusive)
        {
            int min = Math.Min(a, b), max = Math.Max(a, b);
            return inclusive ? value >= min && value <= max : value > min && value < max;
        }
    }
}
