/*
 * Lists the command codes and chip addresses used in amplifier packets. Each WriteMode value is
 * the character code of its letter, so F is 70, the fail command that WaitData checks in byte 18.
 */
using System.Windows.Forms;

namespace Cinema
{
  public static partial class TCPnet
  {
    #region WriteData

    public enum WriteMode { F = 70, X = 88, W = 87, T = 84, R = 82, E = 69, S = 83 };
    public enum Chip : byte { CS8416_0x20 = 0x20, ADAU___0x68 = 0x68, XMEGA__0x77 = 0x77, EEPROM_0xA0 = 0xA0 };
    #endregion
  }
}
