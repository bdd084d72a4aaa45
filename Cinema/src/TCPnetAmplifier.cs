/*
 * Amplifier-side helpers of TCPnet: fixed EEPROM addresses for the preset buffer, the preset
 * target register and the delay block, plus the writes that route a channel's input. The digital
 * path writes one mode byte to the CS8416 receiver, then stores the matching selector code in
 * EEPROM. The analog paths push a five-word safeload to the DSP, then mirror the value into EEPROM
 * at the DSP address times 4 plus 70. Every write goes through WriteDevice, so each call blocks
 * until it is acknowledged or its retries run out.
 */
using System.Windows.Forms;
using System.Net.Sockets;
using System.Threading;
using System.Net.NetworkInformation;

namespace Cinema
{
  public static partial class TCPnet
  {
    private const int AddrPresetBuffer = 30543;
    /// <summary>
    /// A full 331-byte preset placed in the buffer ends at 30543 + 331 = 30874, so the target
    /// register sits directly after the buffer.
    /// </summary>
    private const int AddrPresetTargetRegister = 30874;
    /// <summary>
    /// Start of the 4-byte delay block shared by both channels. ReadDeviceParameters binds channel
    /// 0 at offset 0 (8771) and channel 1 at offset 2 (8773).
    /// </summary>
    private static int AddrDelayCh0 = 8771;

    #region Amplifier_methods

    /// <summary>
    /// Sleeps first and logs afterwards, so the log line marks the end of the pause.
    /// </summary>
    public static void Pause(int pause)
    {
      Thread.Sleep(pause);
      Log.Add("Pause " + pause + " ms");
    }

    public static void XmegaReboot(int devID)
    {
      Log.Add("XmegaReboot");
      // Writes 0x01 to XMEGA address 1 in normal (not fast) mode, then sleeps 2 s before returning
      // to the caller.
      WriteDevice(devID, WriteMode.W, Chip.XMEGA__0x77, 1, new byte[] { 0x01 }, false);
      Thread.Sleep(2000);
    }

    private static bool WriteDSelector(Device dev)
    {

      // The current DSelector byte goes to CS8416 register 0 first. Its result is not checked, so
      // only the two later writes decide the return value.
      WriteDevice(dev.Id, WriteMode.W, Chip.CS8416_0x20, 0, new byte[] { dev.DSelector }, false);


      // Pair and element are constants here, so unlike WriteDigitalPairSelector2 this ignores the
      // channel's own pair number.
      int pair = 1;
      int element = 0;
      byte pairB = (byte)pair;
      // Pair p gives 0x80 | ((3-p)<<3), e.g. pair 1 gives 0x90, matching the CsSelectors table.
      byte DSelectorMode = (byte)(0x80 | ((3 - pairB) << 3));
      byte[] aDSelectorMode = new byte[1] { DSelectorMode };

      // Addr_DSelector holds a big-endian start, so high * 256 + low gives the EEPROM address.
      int start = TCPnet.Addr_DSelector.Start[0] * 256 + TCPnet.Addr_DSelector.Start[1];
      // The stored selector is pair*2 + element + 2, e.g. pair 1, element 0 gives 4.
      byte[] AddrData = new byte[1] { (byte)((pair * 2) + element + 2) };

      Log.Add("WriteDSelector");
      // The EEPROM copy is written only after the CS8416 mode write succeeds; if that write fails,
      // EEPROM keeps its old selector.
      if (WriteDevice(dev.Id, WriteMode.W, Chip.CS8416_0x20, TCPnet.AddrDigSelector, aDSelectorMode, false))
        if (WriteEEPROM(dev.Id, start, AddrData))
          return true;
      return false;
    }

    /// <summary>
    /// Writes the same 5-byte value to five copies of the selector address, the fixed 25+10 byte
    /// shape WriteSafeLoad requires.
    /// </summary>
    private static bool WriteASelector(Device.Channel chan)
    {
      byte[] data = new byte[25];
      byte[] addr = new byte[10];
      var dev = chan.Device;
      int n = chan.Id;

      // The selector value is fixed at 1. It fills the last byte of each 5-byte word, and the same
      // value goes into the 4-byte EEPROM copy.
      int selector = 1;
      byte[] bsel = new byte[] { (byte)0, (byte)0, (byte)0, (byte)0, (byte)selector };
      data = Functions.Update(data, bsel, 0);
      data = Functions.Update(data, bsel, 5);
      data = Functions.Update(data, bsel, 10);
      data = Functions.Update(data, bsel, 15);
      data = Functions.Update(data, bsel, 20);

      // Five copies of the same 2-byte DSP address fill the 10 address bytes, so all five safeload
      // slots target one parameter.
      addr = Functions.Update(addr, dev.CL[n].ADDR_DSP_SELECT_ADAU, 0);
      addr = Functions.Update(addr, dev.CL[n].ADDR_DSP_SELECT_ADAU, 2);
      addr = Functions.Update(addr, dev.CL[n].ADDR_DSP_SELECT_ADAU, 4);
      addr = Functions.Update(addr, dev.CL[n].ADDR_DSP_SELECT_ADAU, 6);
      addr = Functions.Update(addr, dev.CL[n].ADDR_DSP_SELECT_ADAU, 8);
      if (WriteSafeLoad(dev.Id, data, addr, false))
      {
        if (Log.Level_method)
          Log.Add("SendSelector dev=" + dev + " cN=" + n + " SelectorMode=");
        // EEPROM copy of the DSP selector, at the indirect address n*4 + 70.
        int eepromAddr = (dev.CL[n].ADDR_DSP_SELECT_ADAU[0] * 256 + dev.CL[n].ADDR_DSP_SELECT_ADAU[1]) * 4 + 70;
        if (WriteEEPROM(dev.Id, eepromAddr, new byte[] { 0x00, 0x00, 0x00, (byte)selector }))
          return true;
      }
      return false;
    }

    private static bool WriteInPairSelector(Device.Channel chan, int NinPair)
    {
      Log.Add("WriteInPairSelector");
      Device dev = chan.Device;
      int n = chan.Id;
      byte[] data = new byte[25];
      byte[] addr = new byte[10];

      if (dev.CL[n].TypeN < 8 && 9 < dev.CL[n].TypeN)
      {
        Log.Add("Error 031. Set analog selector, device:" + dev.Id + ", Ch1TypeN:" + dev.CL[n].TypeN + ", Ch2TypeN:" + dev.CL[n].PairedCh.TypeN);
        return (false);
      }
      Log.Add(string.Format("WriteInPairSelector NinPair=" + NinPair));
      // NinPair goes in the last byte of each word, e.g. NinPair 1 gives words of 00 00 00 00 01.
      byte[] bsel = new byte[] { (byte)0, (byte)0, (byte)0, (byte)0, (byte)NinPair };
      data = Functions.Update(data, bsel, 0);
      data = Functions.Update(data, bsel, 5);
      data = Functions.Update(data, bsel, 10);
      data = Functions.Update(data, bsel, 15);
      data = Functions.Update(data, bsel, 20);

      addr = Functions.Update(addr, dev.CL[n].ADDR_DSP_SELECT_ADAU, 0);
      addr = Functions.Update(addr, dev.CL[n].ADDR_DSP_SELECT_ADAU, 2);
      addr = Functions.Update(addr, dev.CL[n].ADDR_DSP_SELECT_ADAU, 4);
      addr = Functions.Update(addr, dev.CL[n].ADDR_DSP_SELECT_ADAU, 6);
      addr = Functions.Update(addr, dev.CL[n].ADDR_DSP_SELECT_ADAU, 8);
      if (WriteSafeLoad(dev.Id, data, addr, false))
      {
        if (Log.Level_method)
          Log.Add(string.Format("SendSelector D={0} C={1} NinPair={2}", dev, n, NinPair));
        // Same mapping as WriteEepromBoot_4_70, e.g. DSP address 0x0010 (16) becomes EEPROM
        // address 16 * 4 + 70 = 134.
        int eepromAddr = (dev.CL[n].ADDR_DSP_SELECT_ADAU[0] * 256 + dev.CL[n].ADDR_DSP_SELECT_ADAU[1]) * 4 + 70;
        if (WriteEEPROM(dev.Id, eepromAddr, new byte[] { 0x00, 0x00, 0x00, (byte)NinPair }))
          return true;
      }
      return false;
    }
    /// <summary>
    /// ResetAddr sets this, and GetPasportAll reads it as the number of ids to query.
    /// </summary>
    static public int DeviceCount;
    /*====== Write methods ==============================*/


    private static byte[] AddrData => new byte[] { (byte)'M', (byte)'A', (byte)'G', (byte)'-', (byte)'N', (byte)'E', (byte)'T', 0x01, 0x80, (byte)'W', 0x00, 0x01, 0xA0, 0x7f, 0xe7, 0x01, 0x00, 10, 13 };

    #endregion
  }
}
