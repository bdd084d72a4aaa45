/*
 * Drives the test-signal generator of one amplifier's DSP and keeps its settings in EEPROM. Each
 * public change updates the mode, volume or frequency fields, and Set then clears the four on and
 * select flags. It sets the ones for the current mode and writes the DSP values through one of
 * three five-address parameter groups. The EEPROM record is then written as four bytes at 8760,
 * and Load reads that record back.
 */
namespace Cinema
{
  public static partial class TCPnet
  {
    public enum Generate { Noise = 0, Sinus80 = 80, Sinus1k = 1000, Sinus8k = 8000 };

    public class NGenerator
    {
      private NParameterAdau adauNoise, adauSinus, adauGenOff;
      private bool noiseSelect = false, sinusSelect = false, sinusOn = false, noiseOn = false;
      private byte[] selectorAdau, volumeBin, sinusFreqAdauBin;
      private int sinusFreq;
      private byte[] Data = new byte[4];

      private int devId;
      /// <summary>
      /// Volumes are clamped to -41..0 dB, and -41 is also the level used when the generator is
      /// switched off.
      /// </summary>
      const int VolOff = -41; // dB
      const int VolOn = -40; // dB

      readonly byte[] adauSinus80data = new byte[] { 0x00, 0x00, 0x00, 0x6d, 0x3a };
      readonly byte[] adauSinus1Kdata = new byte[] { 0x00, 0x00, 0x05, 0x55, 0x55 };
      readonly byte[] adauSinus8Kdata = new byte[] { 0x00, 0x00, 0x2a, 0xaa, 0xab };
      readonly byte[] adauNoiseSelector = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x01 };
      readonly byte[] adauSinusSelector = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x02 };
      readonly byte[] adauOFFdata = new byte[5];
      readonly byte[] adauOndata = new byte[] { 0x00, 0x00, 0x80, 0x00, 0x00 };

      byte[] sinusFreqBin = new byte[2];

      public NGenerator(Device dev)
      {
        devId = dev.Id;
        adauNoise = new NParameterAdau("adauNoise", devId,
          TCPnet.GetIndirAddress(dev,
          IndirAddresses.ADDR_NOISE_PWR_ADAU, IndirAddresses.ADDR_NOISE_VOL_ADAU, IndirAddresses.ADDR_AMP_SELECT_ADAU, IndirAddresses.ADDR_AMP_SELECT_ADAU, IndirAddresses.ADDR_AMP_SELECT_ADAU));

        adauSinus = new NParameterAdau("adauSinus", devId,
          TCPnet.GetIndirAddress(dev,
          IndirAddresses.ADDR_SINUS_PWR_ADAU, IndirAddresses.ADDR_SINUS_VOL_ADAU, IndirAddresses.ADDR_SINUS_FRQ_ADAU, IndirAddresses.ADDR_AMP_SELECT_ADAU, IndirAddresses.ADDR_AMP_SELECT_ADAU));

        adauGenOff = new NParameterAdau("adauGenOff", devId,
          TCPnet.GetIndirAddress(dev,
          IndirAddresses.ADDR_NOISE_PWR_ADAU, IndirAddresses.ADDR_NOISE_VOL_ADAU, IndirAddresses.ADDR_SINUS_PWR_ADAU, IndirAddresses.ADDR_SINUS_VOL_ADAU, IndirAddresses.ADDR_AMP_SELECT_ADAU));

        sinusFreqAdauBin = adauSinus80data;
        selectorAdau = adauOFFdata;
        volumeBin = adauOFFdata;
      }

      readonly byte[] S80data = new byte[] { 0x50, 0x00 };// 80Hz
      readonly byte[] S1Kdata = new byte[] { 0xe8, 0x03 };// 1000Hz
      readonly byte[] S8Kdata = new byte[] { 0x40, 0x1f };// 8000Hz
      enum GeneratorMode { Off, Noise, Sinus };
      GeneratorMode Gmode = GeneratorMode.Noise;
      bool log = true;
      sbyte volume = VolOff; //dB
      public int GetVolume()
      {
        return (volume);
      }
      /// <summary>
      /// Re-applies the current mode with the new volume; in Off mode nothing is written.
      /// </summary>
      public void SetVolume(int vol)
      {
        switch (Gmode)
        {
          case GeneratorMode.Noise: NoiseOn(vol); break;
          case GeneratorMode.Sinus: SinusOn(sinusFreq, vol); break;
        }
      }
      int Volume
      {
        get { return (volume); }
        set
        {
          // Out-of-range values are clamped first: -50 becomes -41 and 3 becomes 0.
          if (value < VolOff) value = VolOff;
          if (value > 0) value = 0;
          if (log) Log.Add("Generator set Volume=" + value);
          volume = (sbyte)value;
          volumeBin = Functions.VolumeTo4Bytes(volume);
          // The 4-byte volume is merged at offset 1 of the 5-byte zero frame to fit the DSP's
          // 5-byte value size.
          volumeBin = Functions.Update(adauOFFdata, volumeBin, 1);
        }
      }

      public bool NoiseOn()
      {
        return (Gmode == GeneratorMode.Noise);
      }
      public void NoiseOn(int vol)
      {
        if (log) Log.Add("Generator Noise On");
        Gmode = GeneratorMode.Noise;
        Volume = vol;
        Set();
      }

      public bool SinusOn()
      {
        return (Gmode == GeneratorMode.Sinus);
      }
      /// <summary>
      /// FreqVal already writes the DSP and EEPROM, and Set writes them again with the new volume
      /// and selector.
      /// </summary>
      public void SinusOn(int freq, int vol)
      {
        if (log) Log.Add("Generator SinusOn F=" + freq + " Vol=" + vol);
        Gmode = GeneratorMode.Sinus;
        FreqVal = freq;
        Volume = vol;
        Set();
      }

      void Set()
      {
        noiseOn = false;
        noiseSelect = false;
        sinusOn = false;
        sinusSelect = false;
        switch (Gmode)
        {
          case GeneratorMode.Off: selectorAdau = adauOFFdata; break;
          case GeneratorMode.Noise: noiseOn = true; noiseSelect = true; selectorAdau = adauNoiseSelector; break;
          case GeneratorMode.Sinus: sinusOn = true; sinusSelect = true; selectorAdau = adauSinusSelector; break;
        }
        AdauSave();
        EepromSave();
      }

      void AdauSave()
      {
        if (log) Log.Add("Generator AdauSave " + Gmode);
        switch (Gmode)
        {
          // Off writes zero power and the current volume to both the noise and the sine registers,
          // and the zero selector.
          case GeneratorMode.Off:
            adauGenOff.Data0 = adauOFFdata;
            adauGenOff.Data1 = volumeBin;
            adauGenOff.Data2 = adauOFFdata;
            adauGenOff.Data3 = volumeBin;
            adauGenOff.Data4 = selectorAdau;
            adauGenOff.Save(false); break;
          case GeneratorMode.Noise:
            adauNoise.Data0 = adauOndata;
            adauNoise.Data1 = volumeBin;
            adauNoise.Data2 = selectorAdau;
            adauNoise.Data3 = selectorAdau;
            adauNoise.Data4 = selectorAdau;
            adauNoise.Save(false); break;
          case GeneratorMode.Sinus:
            adauSinus.Data0 = adauOndata;
            adauSinus.Data1 = volumeBin;
            adauSinus.Data2 = sinusFreqAdauBin;
            adauSinus.Data3 = selectorAdau;
            adauSinus.Data4 = selectorAdau;
            adauSinus.Save(false);break;
        }
      }

      /// <summary>
      /// Record layout: byte 0 is the signed volume, bytes 1-2 the frequency, and byte 3 the flags
      /// (bit 3 noise on, bit 2 sine on, bit 1 sine selected, bit 0 noise selected). Noise mode
      /// stores 0x09 and sine mode 0x06.
      /// </summary>
      bool EepromSave()
      {
        Data[0] = (byte)volume;
        Data = Functions.Update(Data, Functions.IntTo2Bytes(sinusFreq), 1);
        Data[3] = Functions.SetBit(0, 3, noiseOn);
        Data[3] = Functions.SetBit(Data[3], 2, sinusOn);
        Data[3] = Functions.SetBit(Data[3], 1, sinusSelect);
        Data[3] = Functions.SetBit(Data[3], 0, noiseSelect);
        return(TCPnet.WriteEEPROM(devId, 8760, Data));
      }

      public void Off()
      {
        Gmode = GeneratorMode.Off;
        Volume = VolOff;
        Set();
      }

      public int FreqVal
      {
        get { return (sinusFreq); }
        set
        {
          sinusFreq = value;
          sinusFreqBin = Functions.BytesReverse(Functions.IntTo2Bytes(value));
          // The DSP frequency value is the frequency times 349 in five bytes, so 1000 Hz gives
          // 349000.
          sinusFreqAdauBin = Functions.IntTo5Bytes(value * 349);
          if (log) Log.Add("Generator FreqVal=" + value+" data="+ Functions.BytesToHex(sinusFreqAdauBin));
          AdauSave();
          EepromSave();
        }
      }

      /// <summary>
      /// Off runs first and is written out. The stored volume and frequency are then applied, and
      /// the FreqVal setter writes again in Off mode. The four flags are restored only in memory,
      /// and the mode stays Off.
      /// </summary>
      public void Load()
      {
        Answer answer = TCPnet.ReadEEPROM(devId, 8760, 4);
        if (answer.Error == true) return;
        Off();
        Data = answer.Data;
        Volume = (sbyte)Data[0];
        sinusFreqBin[0] = Data[1];
        sinusFreqBin[1] = Data[2];
        FreqVal = Functions.BytesToInt(sinusFreqBin, false);
        noiseOn = Functions.GetBit(Data[3], 3);
        sinusOn = Functions.GetBit(Data[3], 2);
        sinusSelect = Functions.GetBit(Data[3], 1);
        noiseSelect = Functions.GetBit(Data[3], 0);
      }
    }
  }
}
