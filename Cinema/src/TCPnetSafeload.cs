/*
 * Low-level read and write layer for the amplifiers, with the discovery and start-up reads built
 * on it. WriteDevice frames every write and sends it through Send_Wait, which resends and waits
 * for a 24-byte acknowledgement. ReadDevice frames every read and parses the first queued answer.
 * On top of these sit the DSP safeload, multi-block EEPROM writes, preset reads and writes, and EQ
 * band writes. Start-up runs ResetAddr to number the devices, then GetPasportAll to build
 * DeviceList, then ReadDeviceParameters to fill each device, and each stage depends on the one
 * before.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;

namespace Cinema
{
  public static partial class TCPnet
  {
    /*================== SAFELOAD ========================*/

    public static bool WriteSafeLoad(int devID, byte[] data, byte[] addr, bool fast = false)
    {
      // Passes straight on with a 3000 ms acknowledgement timeout.
      return TCPnet.WriteSafeLoad(devID, data, addr, fast, 3000);
    }

    /// <summary>
    /// Requires exactly 25 data bytes (five 5-byte words) and 10 address bytes (five 2-byte
    /// addresses). They are sent as one 35-byte write to ADAU address 2064.
    /// </summary>
    public static bool WriteSafeLoad(int devID, byte[] data, byte[] addr, bool fast, int timeOut)
    {
      // Both length checks run before returning, so a call with both shapes wrong reports both
      // errors.
      bool error = false;
      if (data.Length != 25)
      {
        Log.Show("Error 032. Safeload data incorrect : " + data.Length + " bytes");
        Log.Show("( " + data.Length + " ) " + Functions.BytesToHex(data));
        error = true;
      }
      if (addr.Length != 10)
      {
        Log.Add("addr=" + Functions.BytesToHex(addr));
        Log.Add("data=" + Functions.BytesToHex(data));
        Log.Show("Error 033. Safeload address incorrect : " + data.Length + "byte");
        Log.Show("( " + data.Length + " ) " + Functions.BytesToHex(data));
        error = true;
      }
      if (error) return false;

      // Layout of the 35 bytes: the five data words at 0..24, then the five addresses at 25..34.
      // This fits in one frame, well under the 255-byte length limit.
      byte[] data2 = new byte[35];
      data2 = Functions.Update(data2, data, 0);
      data2 = Functions.Update(data2, addr, 25);
      Log.Add("WriteSafeLoad");
      // Uses the caller's timeout instead of WriteDevice's 1000 ms default.
      return WriteDevice(devID, WriteMode.W, Chip.ADAU___0x68, 2064, data2, fast, timeOut);
    }
    #region WriteData

    /// <summary>
    /// Write frame template without the 10, 13 tail: WriteDevice fills bytes 8 to 14, then appends
    /// the data and the tail. Being an expression-bodied property, it returns a new array on each
    /// access.
    /// </summary>
    private static byte[] WriteBinData => new byte[] { (byte)'M', (byte)'A', (byte)'G', (byte)'-', (byte)'N', (byte)'E', (byte)'T', 0x01, 0x01, (byte)'W', 0x00, 0x01, 0xA0, 0x00, 0x00, 0x01 };

    /// <summary>
    /// Preset slot n occupies 331 bytes at 13993 + 331*n. It is read in 171 + 160 byte parts
    /// because the length field is a single byte. Slot 49 ends at 30543, where the preset buffer
    /// begins.
    /// </summary>
    public static byte[] GetPresetData(int devId, int presetN)
    {
      byte[] presetData = null;
      // Example: slot 2 starts at 13993 + 662 = 14655, so the two reads cover 14655..14825 and
      // 14826..14985.
      int addrPreset = 13993 + 331 * presetN;
      int counter = 0;
      // Both halves are read again together on each of three tries, with a 500 ms pause between
      // tries.
      while (counter < 3)
      {
        var answer1 = TCPnet.ReadEEPROM(devId, addrPreset, 171);
        var answer2 = TCPnet.ReadEEPROM(devId, addrPreset + 171, 160);
        // The data is kept only when both halves read without error; one good half alone is
        // discarded.
        if (!answer1.Error & !answer2.Error)
        {
          presetData = Functions.BytesAdd(answer1.Data, answer2.Data);
          return presetData;
        }
        Thread.Sleep(500);
        counter++;
      }

      DialogResult res;
      res = MessageBox.Show("Preset reading error. Retry?", "Error", MessageBoxButtons.RetryCancel);
      // Retry reads the preset again (three more tries); Cancel returns null.
      if (res == DialogResult.Retry)
        return GetPresetData(devId, presetN);
      // Reached only on Cancel, where presetData is still null.
      return presetData;
    }

    /// <summary>
    /// Makes one attempt per half and, unlike GetPresetData, fills the shared Presets.PresetBin
    /// instead of returning bytes.
    /// </summary>
    public static bool ReadPresetData(Device dev, int presetN)
    {
      var addr1 = new Address(AddressMethod.Direct, 13993 + 331 * presetN, 171);
      var addr2 = new Address(AddressMethod.Direct, 13993 + 331 * presetN + 171, 160);
      var Answer = ReadDevice(dev.Id, Chip.EEPROM_0xA0, addr1);
      if (Answer.Error)
        return false;
      var bin1 = Answer.Data;
      Answer = ReadDevice(dev.Id, Chip.EEPROM_0xA0, addr2);
      if (Answer.Error)
        return false;
      var bin2 = Answer.Data;

      Presets.PresetBin.AmpModel = dev.Model;
      Presets.PresetBin.FW = dev.Pasport.Fw;
      byte year;
      // Only the last two digits of the year string are parsed, so the year byte is 0..99. Bytes 3
      // to 5 of Build stay zero.
      byte.TryParse(DateTime.Now.Year.ToString().Substring(2, 2), out year);
      Presets.PresetBin.Build = new byte[6];
      Presets.PresetBin.Build[0] = year;
      Presets.PresetBin.Build[1] = (byte)DateTime.Now.Month;
      Presets.PresetBin.Build[2] = (byte)DateTime.Now.Day;
      // Body is the full 331-byte slot image, joined in the same 171 + 160 order as GetPresetData.
      Presets.PresetBin.Body = Functions.BytesAdd(bin1, bin2);
      return true;
    }

    /// <summary>
    /// Byte 8 receives the device id before sending.
    /// </summary>
    private static readonly byte[] SwitchToBLData =
      new byte[] { (byte)'M', (byte)'A', (byte)'G', (byte)'-', (byte)'N', (byte)'E', (byte)'T', 0x01, 0x00, (byte)'W', 0x00, 0x01, (byte)'w', 0, 0xA7, 0x00, 0xE9, 10, 13 };

    public static void SwitchToBL(int devId)
    {
      byte[] data = SwitchToBLData;
      data[8] = (byte)devId;
      // Sent through Send without waiting for any answer.
      TCPnet.Send(data);
    }

    public static bool WriteXMEGA(int devId, int addr, byte[] data)
    {
      // Passes on with a 3000 ms acknowledgement timeout.
      return TCPnet.WriteXMEGA(devId, addr, data, 3000);
    }

    public static bool WriteXMEGA(int devId, int addr, byte[] data, int timeOut)
    {
      Log.Add("WriteXMEGA");
      return WriteDevice(devId, WriteMode.W, Chip.XMEGA__0x77, addr, data, false, timeOut);
    }

    /// <summary>
    /// Single-block EEPROM write. WriteDevice stores the length in one byte, so data longer than
    /// 255 bytes must go through WriteEEPROMmultiblock.
    /// </summary>
    public static bool WriteEEPROM(int devId, int addr, byte[] data)
    {
      return WriteEEPROM(devId, addr, data, 3000);
    }

    public static bool WriteEEPROM(int devId, int addr, byte[] data, int timeOut)
    {
      Log.Add("WriteEEPROM");
      // Sent in normal (not fast) mode with the caller's timeout.
      return WriteDevice(devId, WriteMode.W, Chip.EEPROM_0xA0, addr, data, false, timeOut);
    }
    /// <summary>
    /// Converts a DSP parameter number to its EEPROM address, e.g. 10 becomes 110.
    /// </summary>
    public static bool WriteEepromBoot_4_70(int devId, int addr, byte[] data, int timeOut)
    {
      Log.Add("WriteEepromBoot_4_70");
      return TCPnet.WriteDevice(devId, WriteMode.W, Chip.EEPROM_0xA0, addr * 4 + 70, data, false, timeOut);
    }

    public static bool WritePresetToDevice(Device dev, byte[] data, int presetN, string presetName)
    {
      // Passes on with a 3000 ms timeout.
      return WritePresetToDevice(dev, data, presetN, presetName, 3000);
    }

    /// <summary>
    /// The preset is first written to the buffer at 30543. The slot number is then written to the
    /// target register, and the local name is updated only after both writes succeed.
    /// </summary>
    public static bool WritePresetToDevice(Device dev, byte[] data, int presetN, string presetName, int timeOut)
    {
      // The buffer write uses WriteDevice's 1000 ms default per block; timeOut applies only to the
      // register write below.
      if (WriteDeviceMultiBlock(dev.Id, TCPnet.WriteMode.W, TCPnet.Chip.EEPROM_0xA0, AddrPresetBuffer, data, false) == false)
        return false;
      else
        Log.Add("WritePresetToDevice Device=" + dev + " data=" + Functions.BytesToHex(data) + "presetN" + presetN);
      if (WriteEEPROM(dev.Id, AddrPresetTargetRegister, new byte[] { (byte)presetN }, timeOut) == false)
        return false;
      // dev.PresetNames must already have an entry at presetN; the list indexer replaces that
      // entry and never grows the list.
      dev.PresetNames[presetN] = presetName;
      return true;
    }

    public static bool WriteEEPROMmultiblock(int devID, int addr, byte[] data)
    {
      // EEPROM-only wrapper that splits long data into 255-byte writes.
      return TCPnet.WriteDeviceMultiBlock(devID, WriteMode.W, Chip.EEPROM_0xA0, addr, data, false);
    }

    /// <summary>
    /// Splits the data into 255-byte writes at consecutive addresses, e.g. 331 bytes become 255 at
    /// addr and 76 at addr + 255. It stops at the first failed block.
    /// </summary>
    private static bool WriteDeviceMultiBlock(int devID, WriteMode mode, Chip chip, int addr, byte[] data, bool fast)
    {
      bool loop = true;
      // 255 is the largest length that fits the frame's one-byte length field.
      int maxLen = 255;
      while (loop)
      {
        byte[] temp;
        if (data.Length > maxLen)
        {
          temp = Functions.Cut(data, 0, maxLen);
          // The remainder shrinks with each pass. A remainder of exactly 255 is sent whole as the
          // last block, e.g. 510 bytes become two 255-byte writes. Empty data still sends one
          // zero-length write.
          data = Functions.Cut(data, maxLen);
        }
        else
        {
          temp = data;
          loop = false;
        }
        if (WriteDevice(devID, mode, chip, addr, temp, fast) == false)
          return false;
        // The next block starts right after this one. Blocks written before a failure stay
        // written.
        addr += maxLen;
      }
      return true;
    }

    public static bool WriteDevice(int devID, WriteMode mode, Chip chip, int addr, byte[] data, bool fast)
    {
      // The default timeout here is 1000 ms, shorter than the 3000 ms the other wrappers pass.
      return TCPnet.WriteDevice(devID, mode, chip, addr, data, fast, 1000);
    }

    /// <summary>
    /// Frame: header, id at 8, mode at 9, length at 11, chip at 12, big-endian address at 13-14,
    /// then the data and 10, 13. The acknowledgement is 24 bytes (23 + 1).
    /// </summary>
    public static bool WriteDevice(int devID, WriteMode mode, Chip chip, int addr, byte[] data, bool fast, int timeOut)
    {
      Log.Add("WriteDevice ID=" + devID + " Chip=" + chip + " Addr=" + addr.ToString("x4") + " data=" + Functions.BytesToHex(data));
      // The template is a fresh array on each call, so values from an earlier call never carry
      // over.
      byte[] q = WriteBinData;
      q = Functions.Update(q, new byte[] { (byte)devID }, 8);
      q = Functions.Update(q, new byte[] { (byte)mode }, 9);
      // The length is cast to a byte, so data must be 255 bytes or fewer; WriteDeviceMultiBlock
      // does that split.
      q = Functions.Update(q, new byte[] { (byte)data.Length }, 11);
      q = Functions.Update(q, new byte[] { (byte)chip }, 12);
      // The address goes high byte first, e.g. 8756 (0x2234) is sent as 0x22, 0x34.
      byte[] raddr = new byte[] { Functions.HighByte(addr), Functions.LowByte(addr) };
      q = Functions.Update(q, raddr, 13);
      q = Functions.BytesAdd(q, data);
      q = Functions.BytesAdd(q, new byte[] { 10, 13 });
      // Each round is a full Send_Wait, which sends up to four times before asking the user, so a
      // failing write can show that dialog once per round.
      for (int errN = 0; errN < 3; errN++)
      {
        if (Send_Wait(q, 24, timeOut, fast))
          return true;
        // A write to XMEGA address 167 counts as done even without an acknowledgement.
        if (chip == TCPnet.Chip.XMEGA__0x77 && addr == 167)
          return true;
        // The failure is logged and the same frame is sent again on the next round.
        Log.Add("WriteDevice error. Chip:" + chip.ToString() + " Addr:" + Functions.IntToFormatHex(addr) + " data:" + Functions.BytesToHex(data));
      }
      return false;

    }

    public static bool WriteDelay(Device dev)
    {
      int data0 = dev.CL[0].Delay.Ms * 48;
      int data1 = dev.CL[1].Delay.Ms * 48;
      byte[] data = new byte[] { Functions.LowByte(data0), Functions.HighByte(data0), Functions.LowByte(data1), Functions.HighByte(data1) };
      return false;
    }

    public static bool WriteEQ(Device dev, int cN)
    {
      // All band results are ANDed, so every band is written even after one fails.
      bool temp = true;
      for (int i = 0; i < dev.CL[cN].EQ.BandCount; i++)
        temp &= WriteEQband(dev, cN, i);
      return temp;
    }

    /// <summary>
    /// Writes one band in three places. The EEPROM settings use 4 bytes per band and 24 per
    /// channel. The EEPROM DSP copy uses 20 bytes per band at the indirect address. The live DSP
    /// uses a safeload of 5 coefficients.
    /// </summary>
    public static bool WriteEQband(Device dev, int cN, int bandN)
    {
      bool ok = true;
      Log.Add("WriteEQbandBinData ");
      var b = new byte[4];
      b = dev.CL[cN].EQ.BandList[bandN].TFGQData();
      Log.Add(" Dev=" + dev.Id + " C=" + cN + " bandsOn=" + dev.CL[cN].EQ.BandsOn());
      // Written at the same offset ParseEQ reads from, e.g. channel 1, band 2 lands at AddrEQ
      // start + 24 + 8.
      int addr = AddrEQ.StartInt;
      addr += cN * 24;
      addr += bandN * 4;
      Log.Add("WriteEEPROM1: addr=" + addr.ToString("X4") + " data=" + Functions.BytesToHex(b) + " 4 bytes");
      ok &= WriteEEPROM(dev.Id, addr, b);

      byte[] ch = dev.CL[cN].ADDR_EQ_ADAU;
      // ADDR_EQ_ADAU is big-endian after the reversal in ReadDeviceParameters, so the two bytes
      // combine as high * 256 + low.
      addr = ch[0] * 256 + ch[1];
      // Example: base 0x0100 (256) gives EEPROM address 1094, and band 2 adds 40, giving 1134.
      addr = addr * 4 + 70;
      addr += bandN * 20;
      byte[] data = dev.CL[cN].EQ.BandList[bandN].ABBin(TCPnet.Chip.EEPROM_0xA0);

      Log.Add("ADDR_EQ_ADAU: addr=" + Functions.BytesToHex(ch));
      Log.Add("WriteEEPROM2: addr=" + addr.ToString("X4") + " data=" + Functions.BytesToHex(data) + " 4bx5");
      ok &= WriteEEPROM(dev.Id, addr, data);

      // The five safeload addresses are consecutive, starting 5 parameters per band after the
      // channel's EQ base.
      byte[] g = ch;
      // For band 2 the five addresses are base + 10 through base + 14, joined into the 10 address
      // bytes the safeload needs.
      g = Functions.Summ(g, false, 5 * bandN);
      byte[] g2 = g;
      g = Functions.Summ(g, false, 1);
      g2 = Functions.BytesAdd(g2, g);
      g = Functions.Summ(g, false, 1);
      g2 = Functions.BytesAdd(g2, g);
      g = Functions.Summ(g, false, 1);
      g2 = Functions.BytesAdd(g2, g);
      g = Functions.Summ(g, false, 1);
      g2 = Functions.BytesAdd(g2, g);
      data = dev.CL[cN].EQ.BandList[bandN].ABBin(TCPnet.Chip.ADAU___0x68);
      Log.Add("WriteSafeLoad: addr=" + Functions.BytesToHex(g2) + " data=" + Functions.BytesToHex(data) + " 5bx5");
      // The three writes are independent: a failed EEPROM write does not stop the safeload, and ok
      // reports whether all three succeeded.
      ok &= WriteSafeLoad(dev.Id, data, g2, false);

      return ok;
    }

    /// <summary>
    /// Passport request template; GetPasportAll writes each id into byte 8.
    /// </summary>
    private static readonly byte[] GetPasportData = new byte[] { (byte)'M', (byte)'A', (byte)'G', (byte)'-', (byte)'N', (byte)'E', (byte)'T', 0x01, 0x00, (byte)'S', 0x00, 0x00, (byte)'w', 0, 0, 0x01, 10, 13 };

    /// <summary>
    /// Requires DeviceCount from ResetAddr, with ids 0..DeviceCount-1. Size 5 accepts an answer of
    /// any length, and the first failure aborts the whole scan.
    /// </summary>
    public static ExitStatus GetPasportAll()
    {
      // The list is cleared under the lock, so a failed scan leaves only the devices parsed before
      // the failure.
      lock (DeviceList) DeviceList.Clear();
      byte[] data = GetPasportData;
      for (int id = 0; id < DeviceCount; id++)
      {
        data = Functions.Update(data, new byte[] { (byte)id }, 8);
        Log.Add("Get pasport ID=" + id);
        // Each attempt waits only 300 ms, against the 3000 ms default used elsewhere.
        if (TCPnet.Send_Wait(data, 5, 300, false))
        {
          ExitStatus status = TCPnet.ParsePasport(id, TCPnet.WaitTime);
          if (status != ExitStatus.Ok)
            return status;
        }
        else
        {
          Log.Show("Error 016. Get pasport error. No answer.");
          return ExitStatus.ReadError;
        }
      }
      return ExitStatus.Ok;
    }

    /// <summary>
    /// Takes the last 'S' answer in the queue and empties the queue. Byte 12 is the model code and
    /// byte 10 the hardware version.
    /// </summary>
    private static ExitStatus ParsePasport(int id, int time)
    {
      // Needs at least one queued answer of 20 bytes or more, because the loop below reads byte 18
      // of each entry.
      if (Data == null || Data.Count() < 1 || Data[0].Count() < 20)
        return (ExitStatus.ParametersError);
      Log.Add("Data.Count=" + Data.Count());
      byte[] pasport = null;
      lock (TCPnet.Data)
      {
        // Drains the whole queue. When several 'S' answers are queued, the last one wins, because
        // each match overwrites pasport.
        while (Data.Count > 0)
        {
          if (Data[0][18] == (byte)(TCPnet.WriteMode.S))
            pasport = TCPnet.Data[0];
          Data.RemoveAt(0);
        }
      }

      if (pasport == null)
        return (ExitStatus.ParametersError);

      int LenData = (int)pasport[20];
      int modelCode = pasport[12];
      // A model code the firmware table rejects ends the whole scan with DifferentModel, and no
      // Device is created for it.
      if (!Firmware.IsModelOk(modelCode))
      {
        Log.Add("modelCode =" + modelCode);
        return ExitStatus.DifferentModel;
      }

      // A hardware byte that differs from the table only raises a warning. The device is still
      // added, with HW_serial set to the table value, not the reported one.
      int data_hw = (int)pasport[10];
      int supposed_hw = Firmware.VersionTab[modelCode];
      bool outdatedHw = data_hw != supposed_hw;
      TCPnet.Device dev = new TCPnet.Device();
      dev.Pasport = new PasportClass(pasport);
      dev.Id = id;
      // Enum.Parse throws if the passport's model string is not an AmpModels name.
      dev.Model = (AmpModels)Enum.Parse(typeof(AmpModels), dev.Pasport.Model);
      dev.HW_serial = supposed_hw;
      // Names covers the same 33-byte block that ReadChannelsTypeName reads, starting at
      // AddrChTypeName.
      dev.Names = new TCPnet.Device.NamesClass("Names", dev.Id, AddrChTypeName.StartInt, 33);
      dev.Names.Load();
      Log.Add("device=" + dev.Model + " id=" + dev.Id + " HW=" + dev.Pasport.Hw + " Ser=" + Functions.BytesToHex(dev.Pasport.Serial));
      // Dictionary.Add throws on a duplicate id. GetPasportAll clears the list first, so each id
      // is added once per scan.
      TCPnet.DeviceList.Add(dev.Id, dev);
      if (outdatedHw)
        Log.Show("Amplifier with ID=" + id + " have incorrect HW version ( HW=" + dev.Pasport.Hw + " supposed " + Firmware.VersionTab[modelCode] + " )", "Warning !");
      Log.Add("Data.Count=" + Data.Count());
      return ExitStatus.Ok;
    }

    /// <summary>
    /// Reads a fixed layout from each device in turn. Every step needs the previous one, because
    /// the indirect addresses read from AddrAddr are used by input gain, phase and the generator.
    /// </summary>
    public static ExitStatus ReadDeviceParameters(Progress.StageDelegate stage)
    {
      // Devices are copied out under the lock so the long reads below do not hold it.
      List<Device> devlist = new List<Device>();
      lock (DeviceList)
      {
        foreach (var dev in DeviceList.Values)
          devlist.Add(dev);
      }
      for (int n = 0; n < devlist.Count; n++)
      {
        Device dev = devlist[n];
        // Exit and cancel are checked before each device and again before each preset slot, so a
        // long scan stops between reads.
        if (!_receve | Interface.AppExit)
          return ExitStatus.AppExit;
        if (Interface.ConnectionCancel)
          return ExitStatus.ConnectionError;
        TCPnet.Answer answer = TCPnet.ReadDevice(dev.Id, TCPnet.Chip.EEPROM_0xA0, AddrEQ);
        if (answer == null || answer.Error == true)
        {
          Log.Show("Error 017. Read AdrEQ device " + dev.Id);
          return ExitStatus.ReadError;
        }
        // The first 48 bytes of the AddrEQ block hold 24 bytes per channel: six 4-byte bands each.
        dev.CL[0].EQ = ParseEQ(Functions.Cut(answer.Data, 0, 24));
        dev.CL[1].EQ = ParseEQ(Functions.Cut(answer.Data, 24, 24));
        // Bytes 52 and 53 of the 100-byte block are the preset slots of channel 0 and channel 1.
        dev.CL[0].PresetN = Functions.Cut(answer.Data, 52, 4)[0];
        dev.CL[1].PresetN = Functions.Cut(answer.Data, 52, 4)[1];
        // The Device constructor built DelayData while Id was still 0; rebuilding it here gives it
        // the real device id.
        dev.DelayData = new NParameterBytes("DevDelay", dev.Id, TCPnet.AddrDelayCh0, 4);
        // Both channels wrap the same DelayData, at offsets 0 and 2.
        dev.CL[0].Delay = new TCPnet.Device.Channel.DelayClass(dev.DelayData, 0);
        dev.CL[0].Delay.Load();
        dev.CL[1].Delay = new TCPnet.Device.Channel.DelayClass(dev.DelayData, 2);
        dev.CL[1].Delay.Load();
        dev.CL[0].GroupGain = new ParameterGain("GroupGain0", dev.Id, 8802, -1, -1, -80, 6);
        dev.CL[0].GroupGain.Load();
        // Channel 1's group gain sits at the next address, 8803.
        dev.CL[1].GroupGain = new ParameterGain("GroupGain1", dev.Id, 8803, -1, -1, -80, 6);
        dev.CL[1].GroupGain.Load();

        Log.Add("косвенные адреса");
        answer = TCPnet.ReadDevice(dev.Id, TCPnet.Chip.EEPROM_0xA0, AddrAddr);
        if (answer == null || answer.Error == true)
        {
          Log.Show("Error 018. Read AdrAddr device " + dev.Id);
          return ExitStatus.ReadError;
        }
        // 60-byte table of 2-byte DSP addresses, stored low byte first, hence the reversal.
        dev.IndirectAddr = answer.Data;
        // Each entry's two bytes are swapped, e.g. stored 0x34, 0x12 becomes 0x12, 0x34, which is
        // address 0x1234.
        dev.ADDR_NOISE_PWR_ADAU = Functions.BytesReverse(Functions.Cut(dev.IndirectAddr, 0, 2));
        dev.ADDR_SINUS_FRQ_ADAU = Functions.BytesReverse(Functions.Cut(dev.IndirectAddr, 2, 2));
        dev.ADDR_SINUS_PWR_ADAU = Functions.BytesReverse(Functions.Cut(dev.IndirectAddr, 4, 2));
        dev.ADDR_NOISE_VOL_ADAU = Functions.BytesReverse(Functions.Cut(dev.IndirectAddr, 6, 2));
        dev.ADDR_SINUS_VOL_ADAU = Functions.BytesReverse(Functions.Cut(dev.IndirectAddr, 8, 2));

        dev.CL[0].ADDR_DSP_SELECT_ADAU = Functions.BytesReverse(Functions.Cut(dev.IndirectAddr, 10, 2));
        dev.CL[1].ADDR_DSP_SELECT_ADAU = Functions.BytesReverse(Functions.Cut(dev.IndirectAddr, 12, 2));
        dev.ADDR_AMP_SELECT_ADAU = Functions.BytesReverse(Functions.Cut(dev.IndirectAddr, 14, 2));

        dev.CL[0].ADDR_INPUT_GAIN_ADAU = Functions.BytesReverse(Functions.Cut(dev.IndirectAddr, 16, 2));
        dev.CL[1].ADDR_INPUT_GAIN_ADAU = Functions.BytesReverse(Functions.Cut(dev.IndirectAddr, 18, 2));
        dev.CL[0].ADDR_INPUT_GAIN_ADAU = Functions.BytesReverse(Functions.Cut(dev.IndirectAddr, 16, 2));
        // InGain gets both the EEPROM address (DSP address * 4 + 70) and the DSP address itself,
        // e.g. 0x0020 (32) gives EEPROM address 198.
        var id = Functions.BytesToInt(dev.CL[0].ADDR_INPUT_GAIN_ADAU, false) * 4 + 70;
        var od = Functions.BytesToInt(dev.CL[0].ADDR_INPUT_GAIN_ADAU, false);
        dev.CL[0].InGain = new ParameterGain("InGain0", dev.Id, -1, id, od, -80, 6);
        dev.CL[0].InGain.Load();
        Log.Add("InGain0.Load " + id + " val=" + dev.CL[0].InGain.Value);


        dev.CL[1].ADDR_INPUT_GAIN_ADAU = Functions.BytesReverse(Functions.Cut(dev.IndirectAddr, 18, 2));
        id = Functions.BytesToInt(dev.CL[1].ADDR_INPUT_GAIN_ADAU, false) * 4 + 70;
        od = Functions.BytesToInt(dev.CL[1].ADDR_INPUT_GAIN_ADAU, false);
        dev.CL[1].InGain = new ParameterGain("InGain1", dev.Id, -1, id, od, -80, 6);
        dev.CL[1].InGain.Load();
        Log.Add("InGain1.Load " + id + " val=" + dev.CL[1].InGain.Value);

        dev.CL[0].ADDR_EQ_ADAU = Functions.BytesReverse(Functions.Cut(dev.IndirectAddr, 20, 2));
        dev.CL[1].ADDR_EQ_ADAU = Functions.BytesReverse(Functions.Cut(dev.IndirectAddr, 22, 2));
        dev.CL[0].ADDR_SEQ_ADAU = Functions.BytesReverse(Functions.Cut(dev.IndirectAddr, 24, 2));
        dev.CL[1].ADDR_SEQ_ADAU = Functions.BytesReverse(Functions.Cut(dev.IndirectAddr, 26, 2));
        dev.CL[0].ADDR_DELAY_ADAU = Functions.BytesReverse(Functions.Cut(dev.IndirectAddr, 28, 2));
        dev.CL[1].ADDR_DELAY_ADAU = Functions.BytesReverse(Functions.Cut(dev.IndirectAddr, 30, 2));
        dev.ADDR_MASTER_VOLUME_ADAU = Functions.BytesReverse(Functions.Cut(dev.IndirectAddr, 32, 2));
        dev.CL[0].ADDR_PICK_LIM_ADAU = Functions.BytesReverse(Functions.Cut(dev.IndirectAddr, 34, 2));
        dev.CL[1].ADDR_PICK_LIM_ADAU = Functions.BytesReverse(Functions.Cut(dev.IndirectAddr, 36, 2));
        dev.CL[0].ADDR_RMS_LIM_ADAU = Functions.BytesReverse(Functions.Cut(dev.IndirectAddr, 38, 2));
        dev.CL[1].ADDR_RMS_LIM_ADAU = Functions.BytesReverse(Functions.Cut(dev.IndirectAddr, 40, 2));
        dev.CL[0].ADDR_PHASE_INV_ADAU = Functions.BytesReverse(Functions.Cut(dev.IndirectAddr, 42, 2));
        dev.CL[1].ADDR_PHASE_INV_ADAU = Functions.BytesReverse(Functions.Cut(dev.IndirectAddr, 44, 2));
        dev.CL[0].ADDR_MUTE_CH_ADAU = Functions.BytesReverse(Functions.Cut(dev.IndirectAddr, 46, 2));
        dev.CL[1].ADDR_MUTE_CH_ADAU = Functions.BytesReverse(Functions.Cut(dev.IndirectAddr, 48, 2));
        // Phase inversion passes the same DSP address for both address arguments, together with
        // two fixed 4-byte values for its two states.
        int odd = Functions.BytesToInt(dev.CL[0].ADDR_PHASE_INV_ADAU, false);
        int idd = odd;
        Log.Add("ADDR_PHASE_INV_ADAU_0=" + idd.ToString("x4"));
        dev.CL[0].PhaseInv = new ParameterBool("PhaseInv0", dev.Id, -1, idd, odd, 4, new byte[] { 0xff, 0x80, 0x00, 0x00 }, new byte[] { 0x00, 0x80, 0x00, 0x00 }, DataSouce.PinkBytes);
        dev.CL[0].PhaseInv.Load();

        Log.Add("PhaseInv dev=" + dev.Id + " Ch=0 inv=" + dev.CL[0].PhaseInv.Value);

        odd = Functions.BytesToInt(dev.CL[1].ADDR_PHASE_INV_ADAU, false);
        idd = odd;
        Log.Add("ADDR_PHASE_INV_ADAU_1=" + idd.ToString("x4"));
        dev.CL[1].PhaseInv = new ParameterBool("PhaseInv1", dev.Id, -1, idd, odd, 4, new byte[] { 0xff, 0x80, 0x00, 0x00 }, new byte[] { 0x00, 0x80, 0x00, 0x00 }, DataSouce.PinkBytes);
        dev.CL[1].PhaseInv.Load();
        Log.Add("PhaseInv dev=" + dev.Id + " Ch=1 inv=" + dev.CL[1].PhaseInv.Value);

        // The generator is built only now, after the indirect addresses it combines have been set.
        dev.Generator = new TCPnet.NGenerator(dev);

        // The first four bytes of AddrOffset are the voltage and current offsets of channel 0,
        // then of channel 1.
        answer = TCPnet.ReadDevice(dev.Id, TCPnet.Chip.EEPROM_0xA0, AddrOffset);
        if (answer == null || answer.Error == true)
        {
          Log.Add("Error 19. Read AdrOffsetName device " + dev.Id);
          return ExitStatus.ReadError;
        }
        dev.CL[0].OffSet_V = answer.Data[0];
        dev.CL[0].OffSet_I = answer.Data[1];
        dev.CL[1].OffSet_V = answer.Data[2];
        dev.CL[1].OffSet_I = answer.Data[3];
        // ReadChannelsTypeName returns quietly on a read error, leaving the type and name
        // unchanged.
        TCPnet.ReadChannelsTypeName(dev);

        // Start is cloned because the loop rewrites adr.Start for each slot; writing into the
        // shared AddrPreset array would change it for every caller.
        Address adr = new Address(AddressMethod.Direct, (byte[])AddrPreset.Start.Clone(), AddrPreset.Len);
        int presetStart = adr.Start[0] * 256 + adr.Start[1];
        // Preset names are the 11-byte header of each of the 50 slots, 331 bytes apart. A length
        // outside 1..10 is listed as "empty" so list indices stay equal to slot numbers.
        for (int j = 0; j < 50; j++)
        {
          if (Interface.AppExit)
            return (ExitStatus.AppExit);
          if (!_receve | Interface.AppExit)
            return ExitStatus.AppExit;
          if (Interface.ConnectionCancel)
            return ExitStatus.ConnectionError;
          // Progress counts 50 steps per device, e.g. device 1, slot 10, with 2 devices passes 60
          // and 100 to Percent.
          stage?.Invoke(Functions.Percent(dev.Id * 50 + j, DeviceList.Count * 50));
          adr.Start[0] = Functions.HighByte(presetStart);
          adr.Start[1] = Functions.LowByte(presetStart);
          answer = TCPnet.ReadDevice(dev.Id, TCPnet.Chip.EEPROM_0xA0, adr);
          // The address advances before the answer is checked, so each pass reads the next slot's
          // header.
          presetStart += 331;
          if (answer == null || answer.Data == null)
          {
            if (Interface.AppExit)
              return (ExitStatus.AppExit);
            Log.Show("Error 020. Read PresetName device " + dev.Id);
            return ExitStatus.ReadError;
          }
          else
          {
            int testLen = (int)answer.Data[0];
            byte[] bin = Functions.Cut(answer.Data, 1, testLen);
            if (0 < testLen && testLen <= 10)
            {
              string name = System.Text.Encoding.UTF8.GetString(bin).ToUpper();
              // Names are stored upper-cased; PresetN compares them only after Functions.StrFiltr.
              dev.PresetNames.Add(name);
            }
            else
            {
              dev.PresetNames.Add("empty");
            }
          }
        }
        // The 6-byte block at 0x7FE0 is kept raw in Build6. Only a null answer fails the read; an
        // answer with its error flag set does not.
        adr = new TCPnet.Address(AddressMethod.Direct, 0x7FE0, 6);
        answer = TCPnet.ReadDevice(dev.Id, TCPnet.Chip.EEPROM_0xA0, adr);
        if (answer == null)
        {
          Log.Add("Error 28. Read device Build_version");
          return ExitStatus.ReadError;
        }
        dev.Build6 = answer.Data;
      }

      // Reached only after every device has been read.
      Interface.ActivateSection(Interface.Sections.Room);
      return ExitStatus.Ok;
    }

    private static Equalizer ParseEQ(byte[] data)
    {
      Log.Add("ParseEQ = " + Functions.BytesToHex(data));
      Equalizer eq = new Equalizer(6);
      eq.Init();
      string bandInfo = "";
      for (int i = 0; i < eq.BandList.Count(); i++)
      {
        // Byte 0 of each band is centred on 128: above 128 means on, and the type is the distance
        // from 128. For example, 131 is type 3 on, 125 is type 3 off, and 128 is type 0 off. Gain
        // is (byte - 128) / 2, so 140 gives 6, and Qn is the byte minus 1.
        eq.BandList[i].On = data[i * 4] - 128 > 0;
        eq.BandList[i].Type = Equalizer.ByteToType((byte)Math.Abs(data[i * 4] - 128));
        eq.BandList[i].Fn = data[i * 4 + 1];
        eq.BandList[i].G = (data[i * 4 + 2] - 128) / 2f;
        eq.BandList[i].Qn = data[i * 4 + 3] - 1;
        eq.BandList[i].FreqCalcMode = Equalizer.FreqOfSample.Data;
        bandInfo = "Type=" + eq.BandList[i].Type + " Fn=" + eq.BandList[i].Fn + " G=" + eq.BandList[i].G + " Qn=" + eq.BandList[i].Qn;
        Log.Add("ParseEQ " + bandInfo);
      }
      return eq;
    }

    /// <summary>
    /// Assigns ids: up to 40 requests, each waiting for one 24-byte answer. The id at byte 16 rises
    /// after every reply, and the whole scan is tried up to 4 times while nothing answers.
    /// </summary>
    public static ExitStatus ResetAddr(Progress.StageDelegate stage)
    {
      // Progress starts at 1, and each device found raises it to 3 times the count.
      stage(1);
      // The 40-request budget is shared by all rounds, because RepeatCounter is set once, outside
      // the loop.
      int RepeatCount = 4;
      int RepeatCounter = 40; //40 devices in system
      while (RepeatCount > 0)
      {
        // Each round sends XData first and waits 250 ms before numbering starts.
        TCPnet.Send(XData);
        Thread.Sleep(250);
        byte[] data = AddrData;
        // DeviceCount restarts at 0 each round, and the id byte starts over too, because AddrData
        // returns a fresh template.
        DeviceCount = 0;
        int timeOut = 500;
        while (RepeatCounter > 0)
        {
          RepeatCounter--;
          TCPnet.Send(data);
          // The first wait allows 2500 ms. Later waits are five times the measured reply time,
          // e.g. a 40 ms reply gives 200 ms waits.
          if (!WaitData(24, timeOut * 5))
            break;
          // The first reply's time replaces the 500 ms start value; later replies can only raise
          // it.
          if (DeviceCount == 0)
            timeOut = TCPnet.WaitTime;
          timeOut = Math.Max(TCPnet.WaitTime, timeOut);
          if (TCPnet.Data.Count <= 0)
            break;
          DeviceCount++;
          // The next request carries the next id at byte 16, so the number of replies equals the
          // number of ids handed out.
          data = Functions.Update(data, new byte[] { (byte)DeviceCount }, 16);
          stage(DeviceCount * 3);
        }

        RepeatCount--;
        // Any round that found a device ends the scan. ResetAddr returns Ok even if no device
        // answered.
        if (DeviceCount > 0)
          break;
      }

      return ExitStatus.Ok;
    }

    private static byte[] ReadData2 => new byte[] { (byte)'M', (byte)'A', (byte)'G', (byte)'-', (byte)'N', (byte)'E', (byte)'T', 0x01, 0x00, (byte)'R', 0x00, 0x00, 0xA0, 0x00, 0x00, 0x01, 10, 13 };

    public static TCPnet.Answer ReadEEPROM(int devId, int start, byte len)
    {
      // len is a byte, so one read is at most 255 bytes; preset slots are therefore read in two
      // parts.
      var addr = new Address(AddressMethod.Direct, start, len);
      return ReadDevice(devId, Chip.EEPROM_0xA0, addr);
    }

    /// <summary>
    /// Retries up to 3 times with waits of 150, 600 and 1350 ms. Error stays true unless the data
    /// length equals the requested length.
    /// </summary>
    public static TCPnet.Answer ReadDevice(int devId, Chip chip, Address addr)
    {
      byte[] data = TCPnet.ReadData;
      data = Functions.Update(data, new byte[] { (byte)devId }, 8);
      data = Functions.Update(data, new byte[] { addr.Len }, 11);
      data = Functions.Update(data, new byte[] { (byte)chip }, 12);
      data = Functions.Update(data, addr.Start, 13);
      data = Functions.Update(data, new byte[] { 0x05 }, 15);
      Answer answer = new Answer();
      answer.Error = true;
      for (int loop = 1; loop < 4; loop++)
        if (Send_Wait(data, 23 + addr.Len, 150 * loop * loop, false))
          if (Data.Count > 0)
          {
            // The answer is taken from Data[0], the oldest queued entry. Send cleared the queue
            // before the request went out.
            answer.RawData = Data[0];
            // An entry of 22 bytes or fewer has no data field, so parsing stops with Error still
            // true.
            if (answer.RawData.Length <= 22)
              break;
            answer.Protocol = answer.RawData[7];
            answer.Sourceid = answer.RawData[8];
            answer.Targetid = answer.RawData[9];
            answer.HW = answer.RawData[10];
            answer.FW = answer.RawData[11];
            answer.Serial = Functions.Cut(answer.RawData, 12, 6);
            answer.Command = answer.RawData[18];
            answer.BlockN = answer.RawData[19];
            answer.DataSize = answer.RawData[20];
            // The data is cut using the answer's own length byte at 20, then compared with the
            // requested length below.
            answer.Data = Functions.Cut(answer.RawData, 21, answer.DataSize);
            answer.Time = TCPnet.WaitTime;
            if (answer.Data.Length != addr.Len)
              break;
            answer.Error = false;
            break;
          }
      return answer;
    }

    #endregion
  }
}
