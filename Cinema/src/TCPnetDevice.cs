/*
 * Models one amplifier with its two channels, in memory. The constructor builds the terminal data
 * first and then links each channel's mute element to it. It also pairs channel 0 and channel 1 so
 * that type and pair changes can compare pair numbers. Compatible and Equal return lists of
 * differing parameters, and an empty list means no difference. Channel type, type number, pair
 * number and position within the pair are kept consistent by their setters, and NamesClass reads a
 * stored name block at fixed offsets.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Cinema
{
  public static partial class TCPnet
  {
    public class Device
    {
      public string Alias = "Load...";
      public List<string> PresetNames = new List<string>();
      public byte[] ADDR_NOISE_PWR_ADAU, ADDR_SINUS_FRQ_ADAU, ADDR_SINUS_PWR_ADAU, ADDR_NOISE_VOL_ADAU, ADDR_SINUS_VOL_ADAU, ADDR_AMP_SELECT_ADAU, ADDR_MASTER_VOLUME_ADAU;
      public byte[] Build6;

      public TCPnet.NGenerator Generator;
      public NamesClass Names;
      public PasportClass Pasport;
      public List<Channel> CL;

      public string IP;
      public int Id = 0;
      public int HW_serial = 0;
      public AmpModels Model;
      public byte[] IndirectAddr;
      public byte[] ChNameBin = null;
      public byte CB0, CB1;
      public Terminal.Data TData;
      public byte DSelector;
      public NParameterBytes DelayData;
      public byte[] AmpModeBin;
      public string AmpModeName;
      public AmpModeADXEnum AmpModeADX;

      public AmpModeEnum _ampMode;

      /// <summary>
      /// TData must exist before the channels take their mute elements from it. PairedCh is set
      /// before any Type or TypeN assignment, because those setters read the partner's PairNo.
      /// </summary>
      public Device()
      {
        TData = new Terminal.Data(this);
        DelayData = new NParameterBytes("DevDelay", Id, TCPnet.AddrDelayCh0, 4);
        CL = new List<Channel>();
        CL.Add(new Channel(this, 0));
        CL.Add(new Channel(this, 1));
        CL[0].PairedCh = CL[1];
        CL[1].PairedCh = CL[0];
        CL[0].Mute_inv = TData.Mute0_Off;
        CL[1].Mute_inv = TData.Mute1_Off;
      }

      /// <summary>
      /// Lists firmware, hardware and model mismatches against another device; an empty list means
      /// the two match on all three.
      /// </summary>
      public List<Parameters> Compatible(Device dev)
      {
        List<Parameters> ret = new List<Parameters>();
        if (this.Pasport.Fw != dev.Pasport.Fw) ret.Add(Parameters.FW);
        if (this.Pasport.Hw != dev.Pasport.Hw) ret.Add(Parameters.HW);
        if (this.Model != dev.Model) ret.Add(Parameters.Model);
        return ret;
      }

      public List<Parameters> Equal(Device dev)
      {
        List<Parameters> changes = new List<Parameters>();
        if (this.Alias != dev.Alias) changes.Add(Parameters.Alias);
        if (CL[0].Equal(dev.CL[0]).Count > 0) changes.Add(Parameters.Channel0);
        if (CL[1].Equal(dev.CL[1]).Count > 0) changes.Add(Parameters.Channel1);
        return changes;
      }

      /// <summary>
      /// Reads channel 0's flag only, and the setter copies the value to every channel.
      /// </summary>
      public bool CinemaMode
      {
        get { return CL[0].Cinema; }
        set
        {
          foreach (var c in CL)
            c.Cinema = value;
        }
      }
      /// <summary>
      /// Decodes AmpModeBin, which must already hold the two mode bytes. The top two bits of byte 0
      /// pick Analog, Digital or DTSX, the low five bits the layout, and bit 0 of byte 1 is
      /// appended. For example, 0x45, 0x01 give "Digital 5.1".
      /// </summary>
      public AmpModeEnum AmpMode
      {
        get { return _ampMode; }
        set
        {
          _ampMode = value;
          int newValue = AmpModeBin[0] & 0b1100_0000;
          int type = AmpModeBin[0] & 0b0001_1111;
          int mirrow = AmpModeBin[1] & 1;
          AmpModeName = "-";
          // For top bits outside the three known cases, the name starts with the numeric value
          // instead, so 0xC0 gives "192".
          AmpModeName = newValue.ToString();
          switch (newValue)
          {
            case 0b0000_0000: AmpModeADX = AmpModeADXEnum.Analog; AmpModeName = "Analog "; break;
            case 0b0100_0000: AmpModeADX = AmpModeADXEnum.Digital; AmpModeName = "Digital "; break;
            case 0b1000_0000: AmpModeADX = AmpModeADXEnum.DTSX; AmpModeName = "DTSX "; break;
          }
          switch (type)
          {
            case 0b0000_0010: AmpModeName += "2."; break;
            case 0b0000_0100: AmpModeName += "4."; break;
            case 0b0000_0101: AmpModeName += "5."; break;
            case 0b0000_0111: AmpModeName += "7."; break;
            case 0b0001_0000: AmpModeName += "16."; break;
          }
          AmpModeName += mirrow.ToString();
        }
      }

      /// <summary>
      /// Returns the index of the first preset name that is equal after StrFiltr on both sides, or
      /// -1.
      /// </summary>
      public int PresetN(string name)
      {
        for (int i = 0; i < PresetNames.Count; i++)
          if (Functions.StrFiltr(PresetNames[i]) == Functions.StrFiltr(name)) return i;
        return -1;
      }

      /// <summary>
      /// Writes every band even after a failure and returns true only if all writes succeeded.
      /// </summary>
      public bool SaveEQ(int chN)
      {
        bool ret = true;
        for (int b = 0; b < CL[chN].EQ.BandCount; b++)
          ret &= TCPnet.WriteEQband(this, chN, b);
        return ret;
      }

      public class Channel
      {
        public Device Device;
        public string AmpName;
        public string Name = "";
        public Equalizer EQ;
        public bool Cinema;
        public DoubleAverage I = new DoubleAverage();
        public DoubleAverage V = new DoubleAverage();
        public byte[] ADDR_DSP_SELECT_ADAU, ADDR_INPUT_GAIN_ADAU;
        public ParameterGain GroupGain, InGain;
        public ParameterBool PhaseInv;
        public byte[] ADDR_EQ_ADAU, ADDR_SEQ_ADAU, ADDR_DELAY_ADAU, ADDR_PICK_LIM_ADAU, ADDR_RMS_LIM_ADAU, ADDR_PHASE_INV_ADAU, ADDR_MUTE_CH_ADAU;
        public byte OffSet_V, OffSet_I;
        public Channel PairedCh;
        public int Id;
        public byte ASelector;
        public byte[] ASelectorBin;
        public Terminal.Data.Element Mute_inv;
        public int PresetN;
        public string Speaker;
        public string Imp;
        public string Conn;
        public string Way_Range;

        private string _type = "";
        private int _typeN;

        public Channel(Device dev, int id)
        {
          this.Device = dev;
          this.Id = id;
          // Current and voltage readings are averaged over 100 samples.
          I.Count = 100;
          V.Count = 100;
        }
        public bool MuteMask { set { Mute_inv.ValueMask = !value; } }
        /// <summary>
        /// Mute_inv is the channel's "off" element, so muted means its Value is false.
        /// </summary>
        public bool Mute { get { return !Mute_inv.Value; } set { Mute_inv.Value = !value; } }
        /// <summary>
        /// Views a 2-byte value at Start inside an NParameterBytes in three units. Every setter
        /// saves the whole block at once.
        /// </summary>
        public class DelayClass
        {
          NParameterBytes Nbytes;
          IntData intVal;
          int Start;
          public DelayClass(NParameterBytes baseData, int start)
          {
            Nbytes = baseData;
            intVal = new IntData(Nbytes.BaseData, start, 2, true);
            this.Start = start;
          }

          public int Ms
          {
            // 48 stored units per millisecond, so 10 ms is stored as 480.
            get { return (intVal.Value / 48); }
            set
            {
              intVal.Value = value * 48;
              save();
            }
          }

          public float Meter
          {
            // 139.9 units per metre; setting 2 m stores 279 after truncation. The feet factor is
            // 139.9 divided by 3.2808.
            get { return (intVal.Value / 139.900f); }
            set
            {
              Log.Add(" Set DelayM " + value);
              intVal.Value = (int)(value * 139.900f);
              save();
            }
          }

          public float Feet
          {
            get { return (intVal.Value / 42.641796f); }
            set
            {
              Log.Add(" Set DelayM " + value);
              intVal.Value = (int)(value * 42.641796f);
              save();
            }
          }

          public void Load()
          {
            // intVal is rebuilt so that it reads the freshly loaded BaseData.
            Nbytes.Load();
            intVal = new IntData(Nbytes.BaseData, Start, 2, true);
          }

          private void save()
          {
            Nbytes.Save();
          }
        }

        public DelayClass Delay;
        public NParameterBytes ParDelayRaw_4b;

        /// <summary>
        /// The type number is the position of _type in ChannelTypes.Types divided by 3, or -1 when
        /// absent. The pair number is half of that rounded toward zero and the remainder is the
        /// position in the pair: typeN 5 gives pair 2, position 1, and -1 gives pair 0, position
        /// -1.
        /// </summary>
        public string Type
        {
          get { return _type; }
          set
          {
            _type = value;
            _typeN = ChannelTypes.Types.IndexOf(_type) / 3;
            if (!ChannelTypes.Types.Contains(_type)) _typeN = -1;
            _pairNo = (int)((double)_typeN / 2d);
            _noInPair = _typeN - _pairNo * 2;
            // Only this channel's Paired is recomputed; the partner's flag changes when its own
            // setters run.
            this.Paired = (_pairNo == PairedCh.PairNo);
          }
        }

        /// <summary>
        /// Unlike Type, this setter rewrites the type text only in cinema mode.
        /// </summary>
        public int TypeN
        {
          get { return _typeN; }
          set
          {
            _typeN = value;
            if (Cinema)
              _type = ChannelTypes.Type(_typeN);
            _pairNo = (int)((float)_typeN / 2f);
            _noInPair = _typeN - _pairNo * 2;
            this.Paired = (_pairNo == PairedCh.PairNo);
          }
        }

        private int _pairNo, _noInPair;

        public int Input;

        /// <summary>
        /// Keeps the position in the pair and rebuilds the type number: pair 1 with position 0
        /// gives typeN 2.
        /// </summary>
        public int PairNo
        {
          get { return _pairNo; }
          set
          {
            _pairNo = value;
            _typeN = _pairNo * 2 + _noInPair;
            if (Cinema)
              _type = ChannelTypes.Type(_typeN);
            this.Paired = (_pairNo == PairedCh.PairNo);
          }
        }

        public int NoInPair
        {
          get { return _noInPair; }
          private set
          {
            if (value < 0 && 1 < value) return;
            _noInPair = value;
            _typeN = _pairNo * 2 + _noInPair;
            _pairNo = (int)((double)_typeN / 2d);
            if (Cinema)
              _type = ChannelTypes.Type(_typeN);
            this.Paired = (_pairNo == PairedCh.PairNo);
          }
        }

        public bool Paired { get; private set; }

        /// <summary>
        /// Compares field by field and lists each differing parameter. The preset comparison looks
        /// up both names by the channels' PresetN, so each must be a valid index into its device's
        /// PresetNames.
        /// </summary>
        public List<Parameters> Equal(Channel chan)
        {
          List<Parameters> changes = new List<Parameters>();
          if (Functions.EqualBytes(this.EQ.Data(), chan.EQ.Data()) == false) changes.Add(Parameters.EQ);
          if (this.GroupGain.Value != chan.GroupGain.Value) changes.Add(Parameters.GG);
          if (this.InGain.Value != chan.InGain.Value) changes.Add(Parameters.IG);
          if (this.PhaseInv.Value != chan.PhaseInv.Value) changes.Add(Parameters.PI);
          if (this.Delay.Meter != chan.Delay.Meter) changes.Add(Parameters.DelayM);
          if (this.Name != chan.Name) changes.Add(Parameters.Name);
          if (this.TypeN != chan.TypeN) changes.Add(Parameters.TypeN);
          if (this.Mute != chan.Mute) changes.Add(Parameters.Mute);
          if (this.Device.PresetNames[this.PresetN] != chan.Device.PresetNames[chan.PresetN]) changes.Add(Parameters.Mute);
          return changes;
        }
      }

      /// <summary>
      /// Load must run before any property is read. The block holds a length byte and a 10-byte
      /// string at offsets 0, 11 and 22, and each getter cuts its string to that length.
      /// </summary>
      public class NamesClass
      {
        private NParameterBytes binData;
        private BaseData baseData;

        ByteData ch0NameLen;
        StringData ch0Name;
        ByteData ch1NameLen;
        StringData ch1Name;
        ByteData ampNameLen;
        StringData ampName;


        public NamesClass(string name, int devId, int addr, int len)
        {
          binData = new NParameterBytes(name, devId, addr, len);
        }

        public void Load()
        {
          binData.Load();
          baseData = new BaseData(binData.Value);
          ch0NameLen = new ByteData(baseData, 0);
          ch0Name = new StringData(baseData, 1, 10);
          ch1NameLen = new ByteData(baseData, 11);
          ch1Name = new StringData(baseData, 12, 10);
          ampNameLen = new ByteData(baseData, 22);
          ampName = new StringData(baseData, 23, 10);
        }

        public string Ch0Name
        {
          get { return ch0Name.Value.Substring(0, (int)ch0NameLen.Value); }
          set { ch0Name.Value = value; }
        }

        public string Ch1Name
        {
          get { return ch1Name.Value.Substring(0, (int)ch1NameLen.Value); }
          set { ch1Name.Value = value; }
        }

        public string AmpName
        {
          get { return ampName.Value.Substring(0, (int)ampNameLen.Value); }
          set { ampName.Value = value; }
        }
      }

      public enum AmpModeADXEnum
      {
        Analog,
        Digital,
        DTSX,
        Unknown
      }
    }

    /// <summary>
    /// The high byte carries mode bits and layout, and the low byte bit 0 is the value that the
    /// AmpMode setter appends after the dot.
    /// </summary>
    public enum AmpModeEnum
    {
      Null = 0x0000, a20 = 0x0200, a21 = 0x0201, a40 = 0x0400, a51 = 0x0501, a71 = 0x0701, a16 = 0x0800,
      d20 = 0x4200, d21 = 0x4201, d40 = 0x4400, d51 = 0x4501, d71 = 0x4701, d16 = 0x4800,
      x20 = 0x8200, x21 = 0x8201, x40 = 0x8400, x51 = 0x8501, x71 = 0x8701, x16 = 0x8800,
      Unknown = -1, n40 = 0x0040, n80 = 0x0080
    };
    /// <summary>
    /// MakroAudioMode sends these names as text with ToString.
    /// </summary>
    public enum AmpModeEnumStr
    {
      a20, a21, a40, a51, a71, a16,
      d20, d21, d40, d51, d71, d16,
      x20, x21, x40, x51, x71, x16
    };
  }
}
