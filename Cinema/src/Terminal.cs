/*
 * Streams status packets from one device over TCPnet. A background thread, started by the static
 * constructor, waits for data while TermOn is set. It keeps only packets of type T, hands 12
 * payload bytes to the device's TData for decoding, and raises DataRecevedEvent. A timer tick asks
 * again for a continuous stream when no packet has come for 300 ms. In standby mode it asks for
 * one packet at a time, at most about once per second. Device, TermOn, SBmodeOn and LastPacketTime
 * are shared between the thread, the timer and the callers, and Device must be set before any
 * request.
 */
namespace Cinema
{
    using System;
    using System.Threading;

    using static TCPnet;

    public static class Terminal
    {
        public delegate void DataRecevedDelegate(Device device);

        public enum TerminalMode
        {
            Streem,
            Single,
        }

        public class Data
        {
            /// <summary>
            /// Step sizes that the first loop of NTC_temperature subtracts; each step is worth 5
            /// degrees.
            /// </summary>
            private static int[] NtcNoLineTable
                =
                {
                    195, 215, 230, 235, 245, 245, 235, 225, 210, 195, 180, 165, 150, 130, 115, 105, 90, 80, 70, 60, 55
                };

            /// <summary>
            /// Step sizes that the second loop of NTC_temperature adds; each step takes away 1
            /// degree.
            /// </summary>
            private static int[] NtcLineTable
                =
                {
                    36, 39, 43, 46, 47, 49, 49, 47, 45, 42, 39, 36, 33, 30, 26, 23, 21, 18, 16, 14, 12
                };

            private Device dev;

            public Terminal.Data.Element Mute0_Off;

            public Terminal.Data.Element Mute1_Off;

            public Terminal.Data.Element Standby;

            public DoubleAverage T = new DoubleAverage();

            public Terminal.Data.Element Led1;

            public Terminal.Data.Element Led2;

            public Terminal.Data.Element EnergySave;

            public Terminal.Data.Element Sleep;

            public Terminal.Data.Element Signal;

            public bool EventScreen;

            public bool CinemaMode;

            public int V0;

            public int V1;

            /// <summary>
            /// Every element gets this object as its owner, so that setting Value on any of them
            /// writes all eight flags back through Save.
            /// </summary>
            public Data(Device device)
            {
                this.Mute0_Off = new Terminal.Data.Element(this);
                this.Mute0_Off.Name = "Mute0_Off";
                this.Mute1_Off = new Terminal.Data.Element(this);
                this.Mute1_Off.Name = "Mute1_Off";
                this.Standby = new Terminal.Data.Element(this);
                this.Standby.Name = "Standby";
                this.Led1 = new Terminal.Data.Element(this);
                this.Led1.Name = "Led1";
                this.Led2 = new Terminal.Data.Element(this);
                this.Led2.Name = "Led2";
                this.EnergySave = new Terminal.Data.Element(this);
                this.EnergySave.Name = "EnergySave";
                this.Sleep = new Terminal.Data.Element(this);
                this.Sleep.Name = "Sleep";
                this.Signal = new Terminal.Data.Element(this);
                this.Signal.Name = "Signal";
                this.dev = device;
            }

            /// <summary>
            /// Packs the eight flags into one byte, with Mute0_Off as bit 0 up to Signal as bit 7,
            /// and writes it to the device. For example, Mute0_Off and Standby alone give 0x05.
            /// </summary>
            public bool Save()
            {
                byte b = 0;
                if (this.Mute0_Off.Value)
                {
                    b |= 1;
                }

                if (this.Mute1_Off.Value)
                {
                    b |= 2;
                }

                if (this.Standby.Value)
                {
                    b |= 4;
                }

                if (this.Led1.Value)
                {
                    b |= 8;
                }

                if (this.Led2.Value)
                {
                    b |= 16;
                }

                if (this.EnergySave.Value)
                {
                    b |= 32;
                }

                if (this.Sleep.Value)
                {
                    b |= 64;
                }

                if (this.Signal.Value)
                {
                    b |= 128;
                }

                Log.Add("Control bits=" + b.ToString("x2"));
                return TCPnet.WriteDevice(
                    this.dev.Id,
                    TCPnet.WriteMode.W,
                    TCPnet.Chip.XMEGA__0x77,
                    TCPnet.AddrRegistr0.StartInt,
                    new[]
                        {
                            b
                        },
                    false);
            }

            /// <summary>
            /// Decodes a 12-byte status payload. Byte 0 holds the eight flags in the layout used by
            /// Save, and byte 1 holds EventScreen (bit 0) and CinemaMode (bit 1). Bytes 2..11 are
            /// five 16-bit little-endian readings: voltage and current for channel 0, then the same
            /// for channel 1, then temperature. Flags are set with Init, so decoding never triggers
            /// a write back.
            /// </summary>
            public void ProcessData(byte[] data)
            {
                TCPnet.Device.Channel ch0 = this.dev.CL[0];
                TCPnet.Device.Channel ch1 = this.dev.CL[1];
                int value = data[0];
                this.Mute0_Off.Init((value & 1) == 1);
                ch0.Mute_inv.Init(this.Mute0_Off.Value);
                this.Mute1_Off.Init((value & 2) == 2);
                ch1.Mute_inv.Init(this.Mute1_Off.Value);
                this.Standby.Init((value & 4) == 4);
                if (Terminal.TermOn)
                {
                    Terminal.SBmode(this.dev, this.Standby.Value);
                }

                this.Led1.Init((value & 8) == 8);
                this.Led2.Init((value & 16) == 16);
                this.EnergySave.Init((value & 32) == 32);
                this.Sleep.Init((value & 64) == 64);
                this.Signal.Init((value & 128) == 128);
                value = data[1];
                this.EventScreen = (value & 1) == 1;
                this.CinemaMode = (value & 2) == 2;
                // Low byte plus high byte times 256, minus the channel's offset; for example,
                // bytes 0x2C, 0x01 with offset 0 give 300. V0 keeps this value before the
                // low-value replacement.
                value = data[2] + data[3] * 256 - ch0.OffSet_V;
                this.V0 = value;
                // Voltages below 15 and currents below 75 are recorded as -100 instead of the
                // measured value.
                if (value < 15)
                {
                    value = -100;
                }

                ch0.V.Add(value);
                value = data[4] + data[5] * 256 - ch0.OffSet_I;
                if (value < 75)
                {
                    value = -100;
                }

                // The current is divided by 2.4 before it is averaged, so a reading of 240 is
                // stored as 100.
                ch0.I.Add(value / 2.4);
                value = data[6] + data[7] * 256 - ch1.OffSet_V;
                this.V1 = value;
                if (value < 15)
                {
                    value = -100;
                }

                ch1.V.Add(value);
                value = data[8] + data[9] * 256 - ch1.OffSet_I;
                if (value < 75)
                {
                    value = -100;
                }

                ch1.I.Add(value / 2.4);
                // The temperature reading is converted to degrees before it goes into the running
                // average T.
                this.T.Add(this.NTC_temperature(data[10] + data[11] * 256));
            }

            /// <summary>
            /// The reading is clamped to 580..3955. The first loop steps the threshold down by
            /// table entries, adding 5 degrees per step, until it is at or below the reading. The
            /// second loop then adds the next entry of the other table, always the same one, taking
            /// away 1 degree per step until the threshold reaches the reading. At the end 3 is
            /// added. For example, 3955 gives -5+3 = -2, and 3700 gives 5 after the first loop,
            /// then 1 after four steps of 43, so the result is 4.
            /// </summary>
            private int NTC_temperature(int ADCtemp)
            {
                int adc = ADCtemp;
                int threshold = 3955;
                int degrees = -5;
                int index = 0;
                if (adc > 3955)
                {
                    adc = 3955;
                }
                else if (adc < 580)
                {
                    adc = 580;
                }

                while (threshold > adc)
                {
                    degrees += 5;
                    threshold -= Terminal.Data.NtcNoLineTable[index++];
                }

                while (threshold < adc)
                {
                    degrees--;
                    threshold += Terminal.Data.NtcLineTable[index];
                }

                degrees += 3;
                return degrees;
            }

            /// <summary>
            /// Same bit layout as ProcessData, but taken from the device's stored bytes CB0 and
            /// CB1.
            /// </summary>
            public void Parse()
            {
                this.Mute0_Off.Init((this.dev.CB0 & 1) == 1);
                this.Mute1_Off.Init((this.dev.CB0 & 2) == 2);
                this.Standby.Init((this.dev.CB0 & 4) == 4);
                this.Led1.Init((this.dev.CB0 & 8) == 8);
                this.Led2.Init((this.dev.CB0 & 16) == 16);
                this.EnergySave.Init((this.dev.CB0 & 32) == 32);
                this.Sleep.Init((this.dev.CB0 & 64) == 64);
                this.Signal.Init((this.dev.CB0 & 128) == 128);
                this.EventScreen = (this.dev.CB1 & 1) == 1;
                this.CinemaMode = (this.dev.CB1 & 2) == 2;
            }

            /// <summary>
            /// One named flag. Value writes the whole flag set to the device when it is set.
            /// ValueMask only stores and logs. Init only stores, and it is the form used when
            /// reading state from the device.
            /// </summary>
            public class Element
            {
                public delegate void Changed();

                public string Name;

                private bool _value;

                public Terminal.Data Tdata;

                public bool ValueMask
                {
                    set
                    {
                        this._value = value;
                        Log.Add(this.Name + " set to " + value.ToString());
                    }
                }

                public bool Value
                {
                    get
                    {
                        return this._value;
                    }

                    set
                    {
                        this._value = value;
                        Log.Add(this.Name + " set to " + value.ToString());
                        this.Tdata.Save();
                    }
                }

                public Element(Terminal.Data tdata)
                {
                    this.Tdata = tdata;
                }

                public void Init(bool value)
                {
                    this._value = value;
                }

                public bool Get()
                {
                    return this._value;
                }
            }
        }

        /// <summary>
        /// Set by StartStreem and cleared by Stop. While it is false, the receive thread and the
        /// timer tick do nothing.
        /// </summary>
        public static bool TermOn { get; private set; } = false;


        public static event Terminal.DataRecevedDelegate DataRecevedEvent;

        private static Thread term;

        private static TCPnet.Device Device;

        /// <summary>
        /// Until the first packet arrives this holds DateTime.MinValue, so the first timer tick
        /// after TermOn is set sees a very large gap and sends a request.
        /// </summary>
        public static DateTime LastPacketTime;

        private static bool log = true;

        private static bool SBmodeOn;

        /// <summary>
        /// Runs on first use of Terminal. The receive thread then runs until Interface.AppExit is
        /// set.
        /// </summary>
        static Terminal()
        {
            Terminal.SBmodeOn = false;
            Terminal.term = new Thread(new ThreadStart(Terminal.TermRecever));
            Terminal.term.Name = "Terminal";
            Terminal.term.Start();
            TCPnet.TCPtimer.Tick += Terminal.TCPtimer_Tick_Terminal;
            Terminal.TermOn = false;
        }

        /// <summary>
        /// In stream mode, a gap of more than 300 ms since the last packet restarts the stream. In
        /// standby mode, a gap of more than 1000 ms requests one single packet instead.
        /// </summary>
        private static void TCPtimer_Tick_Terminal(object sender, EventArgs e)
        {
            if (!Terminal.TermOn)
            {
                return;
            }

            if (Terminal.log)
            {
                Log.Add("TCPtimer_Tick_Terminal SBmodeOn=" + Terminal.SBmodeOn.ToString() + " " + DateTime.Now.Second);
            }

            if (Terminal.log)
            {
                Log.Add("time " + (DateTime.Now - Terminal.LastPacketTime));
            }

            if (!Terminal.SBmodeOn)
            {
                if ((DateTime.Now - Terminal.LastPacketTime).TotalMilliseconds <= 300.0)
                {
                    return;
                }

                if (Terminal.log)
                {
                    Log.Add("TerminalMode.Streem" + DateTime.Now.Second);
                }

                Terminal.StartStreem();
            }
            else if ((DateTime.Now - Terminal.LastPacketTime).TotalMilliseconds > 1000.0)
            {
                if (Terminal.log)
                {
                    Log.Add("TerminalMode.Single " + DateTime.Now.Second);
                }

                TCPnet.RequestTerminal(Terminal.Device.Id, Terminal.TerminalMode.Single);
            }
        }

        /// <summary>
        /// Ignored while the terminal is running, so it cannot switch device. NewDevice switches
        /// device and restarts even when the terminal is running.
        /// </summary>
        public static void Start(Device dev)
        {
            if (Terminal.log)
            {
                Log.Add("Terminal Start");
            }

            if (Terminal.TermOn)
            {
                return;
            }

            Terminal.Device = dev;
            Terminal.StartStreem();
        }

        public static void NewDevice(Device dev)
        {
            Terminal.Device = dev;
            Terminal.StartStreem();
        }

        /// <summary>
        /// Records the device every time, but sends a single request and flips the mode only when
        /// the requested mode differs from the current one.
        /// </summary>
        public static void SBmode(Device dev, bool on)
        {
            if (Terminal.log)
            {
                Log.Add(
                    "Terminal=" + Terminal.TermOn.ToString() + "SET SBmode to " + on.ToString() + " dev=" + dev.Id);
            }

            Terminal.Device = dev;
            if (Terminal.SBmodeOn != on)
            {
                TCPnet.RequestTerminal(Terminal.Device.Id, Terminal.TerminalMode.Single);
                Terminal.SBmodeOn = on;
                if (Terminal.log)
                {
                    Log.Add("Terminal SBmode : " + Terminal.SBmodeOn.ToString());
                }
            }
        }

        /// <summary>
        /// Sets TermOn first, then asks for one packet in standby mode or a continuous stream
        /// otherwise. Device must already be set.
        /// </summary>
        private static void StartStreem()
        {
            if (Terminal.log)
            {
                Log.Add("Terminal StartStreem");
            }

            Terminal.TermOn = true;
            if (Terminal.SBmodeOn)
            {
                TCPnet.RequestTerminal(Terminal.Device.Id, Terminal.TerminalMode.Single);
            }
            else
            {
                TCPnet.RequestTerminal(Terminal.Device.Id, Terminal.TerminalMode.Streem);
            }
        }

        /// <summary>
        /// TermOn is cleared before the stop request, so the receive thread and the timer stop
        /// asking. When no device was ever set, only the flag is cleared.
        /// </summary>
        public static void Stop()
        {
            Terminal.TermOn = false;
            if (Terminal.Device == null)
            {
                return;
            }

            Terminal.Stop(Terminal.Device.Id);
        }

        public static void Stop(int devid)
        {
            Terminal.TermOn = false;
            TCPnet.RequestTerminal(devid, Terminal.TerminalMode.Single);
            TCPnet.WaitData(35);
            TCPnet.PCconOn = true;
        }

        private static void TermRecever()
        {
            while (!Interface.AppExit)
            {
                if (Terminal.TermOn)
                {
                    // The wait uses 600 in standby mode and 100 otherwise. When it fails, the else
                    // branch asks the device again.
                    if (TCPnet.WaitData(35, Terminal.SBmodeOn ? 600 : 100))
                    {
                        if (TCPnet.Data.Count == 0)
                        {
                            continue;
                        }

                        // The first packet is read and removed under one lock. The count is checked
                        // again inside the lock in case another reader emptied the list.
                        byte[] packet;
                        lock (TCPnet.Data)
                        {
                            if (TCPnet.Data.Count == 0)
                            {
                                continue;
                            }

                            packet = TCPnet.Data[0];
                            TCPnet.Data.RemoveAt(0);
                        }

                        // Packets of any other type are removed and dropped.
                        if (Terminal.PackType(packet) != TCPnet.WriteMode.T)
                        {
                            continue;
                        }

                        Terminal.LastPacketTime = DateTime.Now;
                        // Takes 12 bytes starting at offset 21 of the packet, the payload that
                        // ProcessData expects.
                        Terminal.Device.TData.ProcessData(Functions.Cut(packet, 21, 12));
                        if (Terminal.DataRecevedEvent != null)
                        {
                            Terminal.DataRecevedEvent(Terminal.Device);
                        }
                    }
                    else
                    {
                        Terminal.StartStreem();
                    }
                }

                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// Packets shorter than 23 bytes count as type F; otherwise byte 18 gives the packet type.
        /// </summary>
        private static TCPnet.WriteMode PackType(byte[] data)
        {
            TCPnet.WriteMode result = TCPnet.WriteMode.F;
            if (data.Length < 23)
            {
                return result;
            }

            try
            {
                result = (TCPnet.WriteMode)data[18];
            }
            catch
            {
            }

            return result;
        }

        private static void __End()
        {
        }
    }
}
