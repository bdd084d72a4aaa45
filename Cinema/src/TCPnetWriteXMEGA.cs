/*
 * Channel input routing, group macros, master volume and password access, and the indirect address
 * lookup. Selecting a channel's input takes two parts: a digital pair selector written to the
 * CS8416 register with an EEPROM copy, and an in-pair selector sent to the DSP by safeload.
 * WriteChannelSelectors looks up both values by the channel's Input in CsSelectors and ASelectors
 * and retries the pair together. The macro methods send plain text commands ending in a backslash
 * and pause 100 ms after each. GetIndirAddress works only after ReadDeviceParameters has filled
 * the device's address fields.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace Cinema
{
  public static partial class TCPnet
  {
    /*======= Write methods ========================*/
    private static bool WriteDigitalPairSelector2(Device.Channel chan)
    {
      // PairNo and NoInPair are derived from the channel type, so Type or TypeN must be set first.
      int pair = chan.PairNo;
      int element = chan.NoInPair;
      // Only pairs 0 to 3 are accepted: pair 0 gives mode 0x98, and pair 3 gives 0x80.
      if (pair < 0 || 3 < pair) return false;

      byte pairB = (byte)pair;
      byte DSelectorMode = (byte)(0x80 | ((3 - pairB) << 3));
      byte[] aDSelectorMode = new byte[1] { DSelectorMode };

      int start = TCPnet.Addr_DSelector.Start[0] * 256 + TCPnet.Addr_DSelector.Start[1];
      byte[] AddrData = new byte[1] { (byte)((pair * 2) + element + 2) };

      Log.Add("WriteDSelector");
      if (WriteDevice(chan.Device.Id, WriteMode.W, Chip.CS8416_0x20, TCPnet.AddrDigSelector, aDSelectorMode, false))
        if (WriteEEPROM(chan.Device.Id, start, AddrData))
          return true;
      return false;
    }

    /// <summary>
    /// Inputs 8 and above are analog, so no digital selector is written for them. Outside cinema
    /// mode the pair is Input / 2 and the element is Input % 2, e.g. input 5 gives pair 2, element
    /// 1.
    /// </summary>
    private static bool WriteDigitalPairSelector(Device.Channel chan, int sel)
    {
      bool write = true;
      if (chan.Input >= 8)
        return true;
      int pair;
      int element;
      if (Interface.CinemaMode)
      {
        pair = chan.PairNo;
        element = chan.NoInPair;
      }
      else
      {
        pair = chan.Input / 2;
        element = chan.Input % 2;
      }
      Log.Add(string.Format("WriteDigitalPairSelector type={0} pairN={1} noInPair={2}", chan.Type, pair, element));
      if (pair < 0 || 3 < pair) return false;

      // Here the mode byte comes from the caller (the CsSelectors entry for the input), not from
      // the pair formula.
      byte DSelectorMode = (byte)sel;

      int start = TCPnet.Addr_DSelector.Start[0] * 256 + TCPnet.Addr_DSelector.Start[1];
      // For example, input 5 outside cinema mode is pair 2, element 1, stored as 2 * 2 + 1 + 2 =
      // 7.
      byte[] AddrData = new byte[1] { (byte)((pair * 2) + element + 2) };
      // Up to 5 tries. The single & evaluates both writes on every try, so the EEPROM copy is
      // written even when the CS8416 write failed.
      for (int loop = 0; loop < 5; loop++)
      {
        if (write
             & WriteDevice(chan.Device.Id, WriteMode.W, Chip.CS8416_0x20, TCPnet.AddrDigSelector, new byte[] { DSelectorMode }, false)
             & WriteEEPROM(chan.Device.Id, start, AddrData))
          return true;
      }

      return false;
    }

    public static bool WriteChannelSelectors(Device.Channel chan)
    {
      bool write = true;
      Log.Add(string.Format("WriteChannelSelector {0}", chan.TypeN));
      for (int loop = 0; loop < 3; loop++)
      {
        // Both selector writes run on each of up to 3 tries, 500 ms apart, so a part that
        // succeeded is written again when the other part failed. chan.Input must be a valid index
        // into both CsSelectors and ASelectors.
        if (write
             & WriteDigitalPairSelector(chan, CsSelectors[chan.Input])
             & WriteInPairSelector(chan, ASelectors[chan.Input]))
          return true;
        Thread.Sleep(500);
      }
      return false;
    }

    public static void MakroMasterVolume(int val)
    {

      // Values outside 0..100 are replaced by 70.
      if (val < 0 || 100 < val) val = 70;
      Log.Add("Send: Makro MAG-NET.fader " + val + "\\");
      // The value is sent as decimal text, e.g. 45 goes out as MAG-NET.fader 45 followed by a
      // backslash.
      TCPnet.Send(System.Text.Encoding.UTF8.GetBytes("MAG-NET.fader " + val + "\\"));
      Pause(100);
    }

    public static void MakroGroupStandby(bool val)
    {
      int val2;
      // true is sent as 1 and false as 0.
      if (val) val2 = 1; else val2 = 0;
      Log.Add("Send: MAG-NET.standby " + val2 + "\\");
      TCPnet.Send(System.Text.Encoding.UTF8.GetBytes("MAG-NET.standby " + val2 + "\\"));
      Pause(100);
    }

    public static void MuteAll(bool on)
    {
      Log.Add("MuteAll on=" + on);
      // For every channel of every device, MuteMask is set before Mute; both store the inverted
      // value in the terminal element.
      foreach (var d in DeviceList.Values)
        foreach (var c in d.CL)
        { c.MuteMask = on; c.Mute = on; }
    }

    public static void MakroMuteAll(bool val)
    {
      int val2;
      if (val == true) val2 = 1; else val2 = 0;
      byte[] temp = System.Text.Encoding.UTF8.GetBytes("MAG-NET.mute " + val2 + "\\");
      Log.Add("Send: MAG-NET.mute " + val2 + "\\");
      TCPnet.Send(temp);
      Pause(100);
    }

    public static int GetMasterVolume()
    {
      Log.Add("GetMasterVolume");
      // Reads from device id 0 only. It returns 0 when no answer data came back, which cannot be
      // told apart from a stored volume of 0.
      TCPnet.Answer answer = TCPnet.ReadDevice(0, TCPnet.Chip.EEPROM_0xA0, TCPnet.AddrVolume);
      if (answer == null) return 0;
      if (answer.Data == null) return 0;
      return answer.Data[0];
    }

    /// <summary>
    /// Stored little-endian, e.g. 1234 becomes 0xD2, 0x04.
    /// </summary>
    public static bool Password(Device dev, int pass)
    {
      byte[] passBin = new byte[2];
      passBin[0] = (byte)(pass % 256);
      passBin[1] = (byte)(pass / 256);
      return TCPnet.WriteEEPROM(dev.Id, TCPnet.AddrPassword.StartInt, passBin);
    }

    public static int Password(Device dev)
    {
      TCPnet.Answer answer = TCPnet.ReadDevice(dev.Id, TCPnet.Chip.EEPROM_0xA0, TCPnet.AddrPassword);
      // Returns -1 on a failed read. Two bytes give 0..65535, so -1 is never a stored password.
      if (answer == null || answer.Error) return -1;
      return answer.Data[0] + answer.Data[1] * 256;
    }

    /// <summary>
    /// Concatenates the 2-byte DSP addresses in the given order. Reading the indirect addresses
    /// must run first, or the fields are null.
    /// </summary>
    public static byte[] GetIndirAddress(Device dev, params IndirAddresses[] iaddr)
    {
      byte[] result = new byte[iaddr.Length * 2];
      // An IndirAddresses value without a case reuses the previous entry's bytes, or zeros for the
      // first entry.
      byte[] ones = new byte[2];
      for (int i = 0; i < iaddr.Length; i++)
      {
        switch (iaddr[i])
        {
          case IndirAddresses.ADDR_AMP_SELECT_ADAU: ones = dev.ADDR_AMP_SELECT_ADAU; break;
          case IndirAddresses.ADDR_DELAY_ADAU0: ones = dev.CL[0].ADDR_DELAY_ADAU; break;
          case IndirAddresses.ADDR_DELAY_ADAU1: ones = dev.CL[1].ADDR_DELAY_ADAU; break;
          case IndirAddresses.ADDR_DSP_SELECT_ADAU0: ones = dev.CL[0].ADDR_DSP_SELECT_ADAU; break;
          case IndirAddresses.ADDR_DSP_SELECT_ADAU1: ones = dev.CL[1].ADDR_DSP_SELECT_ADAU; break;
          case IndirAddresses.ADDR_EQ_ADAU0: ones = dev.CL[0].ADDR_EQ_ADAU; break;
          case IndirAddresses.ADDR_EQ_ADAU1: ones = dev.CL[1].ADDR_EQ_ADAU; break;
          case IndirAddresses.ADDR_INPUT_GAIN_ADAU0: ones = dev.CL[0].ADDR_INPUT_GAIN_ADAU; break;
          case IndirAddresses.ADDR_INPUT_GAIN_ADAU1: ones = dev.CL[1].ADDR_INPUT_GAIN_ADAU; break;
          case IndirAddresses.ADDR_MASTER_VOLUME_ADAU: ones = dev.ADDR_MASTER_VOLUME_ADAU; break;
          case IndirAddresses.ADDR_MUTE_CH_ADAU0: ones = dev.CL[0].ADDR_MUTE_CH_ADAU; break;
          case IndirAddresses.ADDR_MUTE_CH_ADAU1: ones = dev.CL[1].ADDR_MUTE_CH_ADAU; break;
          case IndirAddresses.ADDR_NOISE_PWR_ADAU: ones = dev.ADDR_NOISE_PWR_ADAU; break;
          case IndirAddresses.ADDR_NOISE_VOL_ADAU: ones = dev.ADDR_NOISE_VOL_ADAU; break;
          case IndirAddresses.ADDR_PHASE_INV_ADAU0: ones = dev.CL[0].ADDR_PHASE_INV_ADAU; break;
          case IndirAddresses.ADDR_PHASE_INV_ADAU1: ones = dev.CL[1].ADDR_PHASE_INV_ADAU; break;
          case IndirAddresses.ADDR_PICK_LIM_ADAU0: ones = dev.CL[0].ADDR_PICK_LIM_ADAU; break;
          case IndirAddresses.ADDR_PICK_LIM_ADAU1: ones = dev.CL[1].ADDR_PICK_LIM_ADAU; break;
          case IndirAddresses.ADDR_RMS_LIM_ADAU0: ones = dev.CL[0].ADDR_RMS_LIM_ADAU; break;
          case IndirAddresses.ADDR_RMS_LIM_ADAU1: ones = dev.CL[1].ADDR_RMS_LIM_ADAU; break;
          case IndirAddresses.ADDR_SEQ_ADAU0: ones = dev.CL[0].ADDR_SEQ_ADAU; break;
          case IndirAddresses.ADDR_SEQ_ADAU1: ones = dev.CL[1].ADDR_SEQ_ADAU; break;
          case IndirAddresses.ADDR_SINUS_FRQ_ADAU: ones = dev.ADDR_SINUS_FRQ_ADAU; break;
          case IndirAddresses.ADDR_SINUS_PWR_ADAU: ones = dev.ADDR_SINUS_PWR_ADAU; break;
          case IndirAddresses.ADDR_SINUS_VOL_ADAU: ones = dev.ADDR_SINUS_VOL_ADAU; break;
        }
        // Each field is already big-endian after the reversal at read time, so its bytes are
        // copied in order; three requests give 6 bytes.
        result[i * 2] = ones[0];
        result[i * 2 + 1] = ones[1];
      }
      return result;
    }

    public static void AudioSystemResend()
    {
      // Outside cinema mode nothing is sent again.
      if (!Interface.CinemaMode) 
        return;
      var x = AudioSystem.Read();
      // Only a non-null stored audio system is sent again, through SendAmpMode with its 1 s pause.
      if (x != null)
        TCPnet.SendAmpMode(x.Command);
    }
  }
}
