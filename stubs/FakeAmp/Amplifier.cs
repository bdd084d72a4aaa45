// FakeAmp: a stand-in for the amplifiers' Ethernet module and its MAG-NET bus, for tests and
// trials. It is not the real device. This file holds one amplifier: its memories and identity.
using System;
using System.Text;

namespace FakeAmp
{
    /// <summary>
    /// One amplifier on the bus. Every answer is read from these arrays and every write lands in
    /// them. Lock Module.Sync while reading them from another thread.
    /// </summary>
    public class Amplifier
    {
        public const byte ChipCs8416 = 0x20, ChipAdau = 0x68, ChipXmega = 0x77, ChipEeprom = 0xA0;
        public const int Unaddressed = 0x80;

        // EEPROM addresses the program uses (Cinema/src, see protocol.md 2.6).
        public const int AddrEq = 0x2200, AddrVolume = 0x2230, AddrPresetN = 0x2234, AddrGenerator = 0x2238;
        public const int AddrDSelector = 0x223C, AddrDelay = 0x2243, AddrGroupGain = 0x2262;
        public const int AddrIndirect = 0x23A2, AddrOffset = 0x3680, AddrNames = 0x3688;
        public const int AddrPresets = 0x36A9, PresetSize = 331, PresetCount = 50;
        public const int AddrPresetBuffer = 30543, AddrPresetTarget = 30874;
        public const int AddrBuild = 0x7FE0, AddrId = 0x7FE7;

        // Stand-in-private XMEGA registers for the terminal answer (the code does not map them).
        public const int XmegaControl = 0, XmegaReboot = 1, XmegaStatus = 2, XmegaAmpMode = 6;
        public const int XmegaMeasure = 0x10, XmegaBootLoader = 167;
        /// <summary>Boot loader block size and the address of its check and exit (Boot).</summary>
        public const int BootBlock = 128, BootCheck = 0xFFFF;

        /// <summary>
        /// DSP parameter numbers stored in the indirect table at 0x23A2, in the table's order
        /// (TCPnetSafeload.cs:431-472).
        /// </summary>
        public static readonly int[] Parameters =
        {
            0x200, 0x201, 0x202, 0x203, 0x204,   // NOISE_PWR, SINUS_FRQ, SINUS_PWR, NOISE_VOL, SINUS_VOL
            0x205, 0x206, 0x207,                 // DSP_SELECT ch0, ch1, AMP_SELECT
            0x208, 0x209,                        // INPUT_GAIN ch0, ch1
            0x220, 0x240,                        // EQ ch0, ch1 (6 bands x 5 coefficients each)
            0x260, 0x280,                        // SEQ ch0, ch1
            0x2A0, 0x2A1, 0x2A2,                 // DELAY ch0, ch1, MASTER_VOLUME
            0x2A3, 0x2A4, 0x2A5, 0x2A6,          // PICK_LIM ch0, ch1, RMS_LIM ch0, ch1
            0x2A7, 0x2A8, 0x2A9, 0x2AA           // PHASE_INV ch0, ch1, MUTE_CH ch0, ch1
        };
        public const int PDspSelect0 = 5, PDspSelect1 = 6, PInputGain0 = 8, PInputGain1 = 9, PPhaseInv0 = 21, PPhaseInv1 = 22;
        public const int PNoisePwr = 0, PSinusFrq = 1, PSinusPwr = 2, PNoiseVol = 3, PSinusVol = 4, PAmpSelect = 7;

        /// <summary>Channel types of ChannelTypes.cs, two per amplifier (pair = amplifier index mod 4).</summary>
        public const string Types = "L  R  C  LFELSSRSSLRSRRS";

        public readonly byte[] Eeprom = new byte[0x8000];
        public readonly byte[] Xmega = new byte[0x10000];
        public readonly byte[] Cs8416 = new byte[0x80];
        /// <summary>ADAU parameter RAM: 1024 parameters of 4 bytes (5.23), parameter n at n*4.</summary>
        public readonly byte[] Adau = new byte[1024 * 4];

        public string Model;
        public byte Hw, Fw;
        public readonly byte[] Serial = new byte[6];
        /// <summary>Current bus id; 0x80 after an X frame until an id is assigned.</summary>
        public int Id;
        /// <summary>In the boot loader (Boot) from the switch (XMEGA 167 &lt;- E9) until it is left.</summary>
        public bool BootLoader;
        /// <summary>The images the boot loader has received: CP (XMEGA), AP (ADAU).</summary>
        public readonly byte[][] Received = { new byte[0], new byte[0] };
        public readonly int Index;

        public Amplifier(Options o, int index)
        {
            Index = index;
            Model = o.Model;
            Hw = (byte)o.Hw;
            Fw = (byte)o.Fw;
            Serial[0] = (byte)o.ModelCode;
            Array.Copy(o.Serial, 0, Serial, 1, 5);
            Serial[5] = (byte)(Serial[5] + index);
            SetDefaults();
            Id = Eeprom[AddrId];
        }

        private void SetDefaults()
        {
            int pair = Index % 4;
            // Settings block (TCPnetSafeload.cs:401-420). EQ bands off, 0 dB (ParseEQ: b0 = 128 +/- type,
            // b1 = Fn index, b2 = G*2+128, b3 = Qn+1).
            for (int b = 0; b < 12; b++)
                Put(Eeprom, AddrEq + 4 * b, 0x80, 0x20, 0x80, 0x01);
            Eeprom[AddrVolume] = 70;                                   // the program's own fallback level
            Eeprom[AddrPresetN] = 0;
            Eeprom[AddrPresetN + 1] = 0;
            Put(Eeprom, AddrGenerator, 0xD7, 0x00, 0x50, 0x00);        // -41 dB (off), 80 Hz as NGenerator saves it, no flags
            Eeprom[AddrDSelector] = (byte)(2 + 2 * pair);              // pair*2 + element + 2, matching the channel types
            // Delays (8771..8774) and group gain (8802..8805) stay 0.

            for (int i = 0; i < Parameters.Length; i++)
            {
                Eeprom[AddrIndirect + 2 * i] = (byte)(Parameters[i] & 0xFF);   // little-endian
                Eeprom[AddrIndirect + 2 * i + 1] = (byte)(Parameters[i] >> 8);
            }
            // EEPROM copies of the DSP parameters the program reads back (n*4+70). Analog selector in
            // the low bits of byte 3 (L/C/.. = 2, R/LFE/.. = 3, the program's ASelectors); 0 dB = 1.0 in 5.23;
            // PhaseInv off = 00 80 00 00. The other copies stay 0: the program only writes them.
            Put(Eeprom, Copy(PDspSelect0), 0, 0, 0, 2);
            Put(Eeprom, Copy(PDspSelect1), 0, 0, 0, 3);
            Put(Eeprom, Copy(PInputGain0), 0x00, 0x80, 0x00, 0x00);
            Put(Eeprom, Copy(PInputGain1), 0x00, 0x80, 0x00, 0x00);
            Put(Eeprom, Copy(PPhaseInv0), 0x00, 0x80, 0x00, 0x00);
            Put(Eeprom, Copy(PPhaseInv1), 0x00, 0x80, 0x00, 0x00);
            // The DSP starts from its EEPROM copies (stand-in choice).
            foreach (int n in Parameters)
                Array.Copy(Eeprom, n * 4 + 70, Adau, n * 4, 4);

            // Offsets 0x3680 stay 0. Names block: length + 3-character type (no name), then the alias.
            PutName(AddrNames, Types.Substring(pair * 6, 3));
            PutName(AddrNames + 11, Types.Substring(pair * 6 + 3, 3));
            PutName(AddrNames + 22, "AMP" + (Index + 1));
            // Preset slots stay 0: name length 0 reads as "empty".

            // Build6: CP build then AP build, 3 bytes each (Firmware.FindUpdatesHandle); 01 00 00 each (stand-in choice).
            Put(Eeprom, AddrBuild, 1, 0, 0, 1, 0, 0);
            Eeprom[AddrId] = (byte)Index;

            Xmega[XmegaControl] = 0x03;                                // both channels unmuted, no standby
            Put(Xmega, XmegaAmpMode, 0x45, 0x01);                      // d51
            Put(Xmega, XmegaMeasure + 8, 0x8C, 0x0A);                  // NTC ADC 2700 (about 25 C); V and I stay 0
            Cs8416[4] = (byte)(0x80 | ((3 - pair) << 3));              // digital pair selector (CsSelectors)
        }

        private static int Copy(int p)
        {
            return Parameters[p] * 4 + 70;
        }

        private void PutName(int addr, string text)
        {
            byte[] b = Encoding.UTF8.GetBytes(text);
            Eeprom[addr] = (byte)b.Length;
            Array.Copy(b, 0, Eeprom, addr + 1, b.Length);
        }

        private static void Put(byte[] mem, int addr, params byte[] data)
        {
            Array.Copy(data, 0, mem, addr, data.Length);
        }

        /// <summary>Memory of a chip code, or null for an unknown chip.</summary>
        public byte[] Memory(byte chip)
        {
            switch (chip)
            {
                case ChipEeprom: return Eeprom;
                case ChipXmega: return Xmega;
                case ChipCs8416: return Cs8416;
                case ChipAdau: return Adau;
            }
            return null;
        }

        /// <summary>
        /// Byte offset of an address in a chip's memory. ADAU addresses are parameter numbers of 4
        /// bytes each (the program never reads the DSP; plainest mapping).
        /// </summary>
        private static int Offset(byte chip, int addr)
        {
            return chip == ChipAdau ? addr * 4 : addr;
        }

        /// <summary>Reads memory; returns null and an error code (1 address, 2 chip, 3 length) on failure.</summary>
        public byte[] Read(byte chip, int addr, int len, out byte error)
        {
            byte[] mem = Memory(chip);
            error = Check(mem, chip, addr, len);
            if (error != 0)
                return null;
            var data = new byte[len];
            Array.Copy(mem, Offset(chip, addr), data, 0, len);
            return data;
        }

        /// <summary>Stores a W frame's data and applies the device's side effects; returns 0 or an error code.</summary>
        public byte Write(byte chip, int addr, byte[] data, Action<string> note)
        {
            if (chip == ChipAdau && addr == 0x0810)
            {
                if (data.Length != 35)
                    return 3;
                Safeload(data);
                note("safeload");
                return 0;
            }
            byte[] mem = Memory(chip);
            byte error = Check(mem, chip, addr, data.Length);
            if (error != 0)
                return error;
            Array.Copy(data, 0, mem, Offset(chip, addr), data.Length);
            if (chip == ChipEeprom && addr <= AddrPresetTarget && AddrPresetTarget < addr + data.Length)
            {
                // Inferred: the target register copies the preset buffer into slot n (TCPnetSafeload.cs:160-170).
                int n = Eeprom[AddrPresetTarget];
                if (n < PresetCount)
                {
                    Array.Copy(Eeprom, AddrPresetBuffer, Eeprom, AddrPresets + PresetSize * n, PresetSize);
                    note("preset buffer -> slot " + n);
                }
            }
            if (chip == ChipEeprom && (Xmega[XmegaStatus] & 0x02) != 0 && (addr == AddrNames || addr == AddrNames + 11))
                Route((addr - AddrNames) / 11, note);
            if (chip == ChipXmega && addr == XmegaReboot && data[0] == 1)
                note("XMEGA reboot requested (stored only)");
            if (chip == ChipXmega && addr == XmegaBootLoader && data[0] == 0xE9)
            {
                // The amplifier restarts in its boot loader, unacknowledged (ModuleTcp.Answer).
                BootLoader = true;
                Received[0] = Received[1] = new byte[0];
                note("XMEGA restarts in its boot loader");
            }
            return 0;
        }

        /// <summary>
        /// In cinema mode the program writes only a channel's type, never its digital selectors
        /// (Configuration.Apply, Form1 DragChannelCinema), and reads the selectors back to place the
        /// channel; the code leaves open how the amplifier routes then. Chosen: a type of L..RRS
        /// sets the amplifier's digital pair and the channel's element, as WriteChannelSelectors
        /// would for that input (CS8416 register 4, EEPROM 0x223C, DSP selector and its copy).
        /// </summary>
        private void Route(int ch, Action<string> note)
        {
            int t = Types.IndexOf(Encoding.UTF8.GetString(Eeprom, AddrNames + 11 * ch + 1, Math.Min(3, (int)Eeprom[AddrNames + 11 * ch])));
            if (t < 0 || t % 3 != 0)
                return;
            int pair = t / 6, element = t / 3 % 2;
            Cs8416[4] = (byte)(0x80 | ((3 - pair) << 3));
            Eeprom[AddrDSelector] = (byte)(pair * 2 + element + 2);
            int p = Parameters[PDspSelect0 + ch];
            Put(Eeprom, p * 4 + 70, 0, 0, 0, (byte)(2 + element));
            Put(Adau, p * 4, 0, 0, 0, (byte)(2 + element));
            note("cinema mode: channel " + ch + " routed to pair " + pair + " element " + element);
        }

        /// <summary>
        /// The boot loader, as Firmware.XMEGA in the program drives it (the code leaves its
        /// protocol open; chosen there): R XMEGA 167 gives E9; W to XMEGA (CP) or ADAU (AP) at
        /// block n stores the block at n*128 of that chip's image; R of 3 bytes at 0xFFFF gives
        /// the image's CRC-24; W XMEGA 0xFFFF leaves it: each image received is installed and its
        /// first 3 bytes, its build, go to EEPROM 0x7FE0 (CP) or 0x7FE3 (AP). Returns the
        /// answer's data, or null for no answer (any other frame).
        /// </summary>
        public byte[] Boot(char cmd, byte chip, int addr, int len, byte[] f, Action<string> note)
        {
            int c = chip == ChipXmega ? 0 : chip == ChipAdau ? 1 : -1;
            if (c < 0)
                return null;
            if (cmd == 'R' && c == 0 && addr == XmegaBootLoader && len == 1)
                return new[] { Xmega[XmegaBootLoader] };
            if (cmd == 'R' && addr == BootCheck && len == 3)
            {
                int crc = Crc24(Received[c]);
                return new[] { (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc };
            }
            if (cmd == 'W' && c == 0 && addr == BootCheck)
            {
                for (int i = 0; i < 2; i++)
                    if (Received[i].Length >= 3)
                    {
                        Array.Copy(Received[i], 0, Eeprom, AddrBuild + 3 * i, 3);
                        note((i == 0 ? "CP" : "AP") + " image of " + Received[i].Length + " bytes installed");
                        Received[i] = new byte[0];
                    }
                Xmega[XmegaBootLoader] = 0;
                BootLoader = false;
                note("boot loader left");
                return new byte[1];
            }
            if (cmd == 'W')
            {
                byte[] image = Received[c];
                if (image.Length < addr * BootBlock + len)
                    Array.Resize(ref image, addr * BootBlock + len);
                Array.Copy(f, 16, image, addr * BootBlock, len);
                Received[c] = image;
                return new byte[1];
            }
            return null;
        }

        /// <summary>CRC-24 as the program's Crc24 computes it.</summary>
        public static int Crc24(byte[] data)
        {
            int crc = 0xB704CE;
            foreach (byte b in data)
            {
                crc ^= b << 16;
                for (int i = 0; i < 8; i++)
                {
                    crc <<= 1;
                    if ((crc & 0x1000000) != 0)
                        crc ^= 0x1864CFB;
                }
            }
            return crc;
        }

        private static byte Check(byte[] mem, byte chip, int addr, int len)
        {
            if (mem == null)
                return 2;
            if (len <= 0)
                return 3;
            if (Offset(chip, addr) + len > mem.Length)
                return 1;
            return 0;
        }

        /// <summary>
        /// Safeload frame (TCPnetSafeload.cs:14-47): five 5-byte words, then five big-endian
        /// parameter addresses. Each word's low 4 bytes go to its parameter at once; the program
        /// never triggers the transfer separately. Addresses outside the RAM are skipped.
        /// </summary>
        private void Safeload(byte[] d)
        {
            for (int i = 0; i < 5; i++)
            {
                int p = d[25 + 2 * i] << 8 | d[26 + 2 * i];
                if (p < 1024)
                    Array.Copy(d, 5 * i + 1, Adau, p * 4, 4);
            }
        }

        /// <summary>
        /// Terminal payload (Terminal.cs:147-211): control register, status register (bit1 cinema
        /// mode), then V0, I0, V1, I1 and the NTC reading from XMEGA 0x10..0x19.
        /// </summary>
        public byte[] Terminal()
        {
            var t = new byte[12];
            t[0] = Xmega[XmegaControl];
            t[1] = Xmega[XmegaStatus];
            Array.Copy(Xmega, XmegaMeasure, t, 2, 10);
            // The code leaves open what V and I read. Chosen: with the test generator's noise or
            // sine selected (AMP_SELECT word 1 or 2, NGenerator) and switched on (its PWR word),
            // each unmuted channel reads its level (5.23 gain of the VOL word) times 4000 counts as
            // V and half that as I; otherwise the stored readings.
            int sel = Word(PAmpSelect);
            if ((sel == 1 || sel == 2) && Word(sel == 1 ? PNoisePwr : PSinusPwr) != 0)
            {
                int v = (int)(4000L * Word(sel == 1 ? PNoiseVol : PSinusVol) >> 23);
                for (int ch = 0; ch < 2; ch++)
                    if ((t[0] >> ch & 1) == 1)
                    {
                        t[2 + 4 * ch] = (byte)v;
                        t[3 + 4 * ch] = (byte)(v >> 8);
                        t[4 + 4 * ch] = (byte)(v / 2);
                        t[5 + 4 * ch] = (byte)(v / 2 >> 8);
                    }
            }
            return t;
        }

        /// <summary>DSP parameter of the indirect table's entry p, as a big-endian word.</summary>
        public int Word(int p)
        {
            int a = Parameters[p] * 4;
            return Adau[a] << 24 | Adau[a + 1] << 16 | Adau[a + 2] << 8 | Adau[a + 3];
        }
    }
}
