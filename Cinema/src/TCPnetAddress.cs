/*
 * Defines register addresses for amplifier reads and writes, and the record that holds a parsed
 * answer. Address keeps a start as two big-endian bytes plus a length. Indirect addresses are
 * turned into byte offsets when they are built, while direct ones are stored as given. The fixed
 * Address fields mark the device areas that the read and write helpers in TCPnet use.
 */
using System.Net.Sockets;

namespace Cinema
{
  public static partial class TCPnet
  {
    public enum AddressMethod { Direct, Indirect }

    /// <summary>
    /// Logical slots for per-device DSP addresses; NGenerator hands them to GetIndirAddress.
    /// </summary>
    public enum IndirAddresses : int
    {
      ADDR_NOISE_PWR_ADAU,
      ADDR_SINUS_FRQ_ADAU,
      ADDR_SINUS_PWR_ADAU,
      ADDR_NOISE_VOL_ADAU,
      ADDR_SINUS_VOL_ADAU,
      ADDR_DSP_SELECT_ADAU0,
      ADDR_DSP_SELECT_ADAU1,
      ADDR_AMP_SELECT_ADAU,
      ADDR_INPUT_GAIN_ADAU0,
      ADDR_INPUT_GAIN_ADAU1,
      ADDR_EQ_ADAU0,
      ADDR_EQ_ADAU1,
      ADDR_SEQ_ADAU0,
      ADDR_SEQ_ADAU1,
      ADDR_DELAY_ADAU0,
      ADDR_DELAY_ADAU1,
      ADDR_MASTER_VOLUME_ADAU,
      ADDR_PICK_LIM_ADAU0,
      ADDR_PICK_LIM_ADAU1,
      ADDR_RMS_LIM_ADAU0,
      ADDR_RMS_LIM_ADAU1,
      ADDR_PHASE_INV_ADAU0,
      ADDR_PHASE_INV_ADAU1,
      ADDR_MUTE_CH_ADAU0,
      ADDR_MUTE_CH_ADAU1
    }

    public enum DASelectorMode { Analog = 0, Digital = 2 }

    public static Address AddrEQ = new Address(AddressMethod.Direct, 0x2200, 100);
    public static Address AddrAddr = new Address(AddressMethod.Direct, 0x23A2, 60);
    public static Address AddrOffset = new Address(AddressMethod.Direct, 0x3680, 8);
    /// <summary>
    /// 33 bytes hold three 11-byte blocks: channel 0 at 0x3688, channel 1 at +11, and the alias at
    /// +22, which is 13982 as written by WriteAlias.
    /// </summary>
    public static Address AddrChTypeName = new Address(AddressMethod.Direct, 0x3688, 33);
    public static Address AddrPreset = new Address(AddressMethod.Direct, 0x36A9, 11);
    public static Address Addr_DSelector = new Address(AddressMethod.Direct, 0x223C, 1);

    /// <summary>
    /// Start is stored high byte first; StartInt joins and splits it, so 0x3688 becomes {0x36,
    /// 0x88}.
    /// </summary>
    public class Address
    {
      public byte[] Start = new byte[2];
      public byte Len;

      public int StartInt
      {
        get { return (Start[0] * 256 + Start[1]); }
        set
        {
          Start[0] = Functions.HighByte(value);
          Start[1] = Functions.LowByte(value);
        }
      }

      /// <summary>
      /// In Direct mode the caller's array itself becomes Start, so later writes through StartInt
      /// change that array too.
      /// </summary>
      public Address(AddressMethod method, byte[] start, byte len)
      {
        Len = len;
        switch (method)
        {
          case AddressMethod.Direct:
            Start = start;
            break;
          case AddressMethod.Indirect:
            {
              // An indirect index maps to offset index*4+70: index 16 gives 134, stored as {0x00,
              // 0x86}.
              int t = start[0] * 256 + start[1];
              t = t * 4 + 70;
              Start[0] = (byte)(t / 256);
              Start[1] = (byte)(t - Start[0] * 256);
            }
            break;
        }
      }

      public Address(AddressMethod method, int start, byte len)
      {
        Len = len;
        switch (method)
        {
          case AddressMethod.Direct:
            StartInt = start;
            break;
          case AddressMethod.Indirect:
            {
              start = start * 4 + 70;
              Start[0] = (byte)(start / 256);
              Start[1] = (byte)(start - Start[0] * 256);
            }
            break;
        }
      }
    }

    /// <summary>
    /// Fields of a decoded reply; Error marks a failed read, and ReadChannelSelector also treats
    /// Command equal to WriteMode.F as failure.
    /// </summary>
    public class Answer
    {
      public byte Protocol;
      public byte Sourceid;
      public byte Targetid;
      public byte HW;
      public byte FW;
      public byte[] Serial;
      public byte Command;
      public byte BlockN;
      public byte DataSize;
      public byte[] Data;
      public byte[] RawData;
      public bool Error;
      public int Time;
    }

    private static Address AddrAmpMode = new Address(AddressMethod.Direct, new byte[] { 0x00, 0x06 }, 2);
    public static Address AddrVolume = new Address(AddressMethod.Direct, 0x2230, 1);
    public static Address AddrRegistr0 = new Address(AddressMethod.Direct, new byte[] { 0, 0 }, 1);
    private static Address AddrPassword = new Address(AddressMethod.Direct, new byte[] { 0x22, 0x3D }, 2);

    /// <summary>
    /// Three parallel tables, one entry per position in the same order.
    /// </summary>
    private static readonly int[] DSelectors = new int[] { 1, 1, 2, 2, 3, 3, 4, 4, 0, 0 };
    private static readonly int[] ASelectors = new int[] { 2, 3, 2, 3, 2, 3, 2, 3, 0, 1 };
    private static readonly int[] CsSelectors = new int[] { 0x98, 0x98, 0x90, 0x90, 0x88, 0x88, 0x80, 0x80, 0, 0 };

    public static int AddrDigSelector
    {
      get { return 4; }
    }
  }
}
