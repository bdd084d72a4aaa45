/*
 * Holds one process-wide cinema-mode flag for the device group.
 */
using System.Windows.Forms;

namespace Cinema
{
  public static partial class TCPnet
  {
    public static class DeviceGroup
    {
      public static bool CinemaMode = false;
     
    }
  }
}
