/*
 * Covers the terminal exchange with each amplifier and the switch into cinema mode.
 * ReadControlBits sends terminal requests until a 35-byte answer arrives and passes the 12-byte
 * payload to the device's terminal data. Only then does it turn the keep-alive back on.
 * RequestTerminal builds each request from a template by patching the device id, block counter and
 * mode. DeviceChanges carries edited fields to SaveDevice.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Threading;
using System.Net.NetworkInformation;

namespace Cinema
{
  public static partial class TCPnet
  {
    private static byte[] PCconData => new byte[] { (byte)'M', (byte)'A', (byte)'G', (byte)'-' };

    /// <summary>
    /// Keep-alive sent by the timer; UpdateMode suppresses it.
    /// </summary>
    public static void PCconnection()
    {
      if (UpdateMode)
        return;
      Send(PCconData);
    }

    public static bool ReadControlBits(Device dev)
    {
      if (Terminal.TermOn)
        return true;
      // The keep-alive is off during the exchange, so timer sends cannot clear Data between a
      // request and its answer.
      PCconOn = false;
      int i = 0;
      bool receiveParameters = false;
      // Up to four requests, each waiting 500 ms.
      while (i < 4)
      {
        i++;
        TCPnet.RequestTerminal(dev.Id, Terminal.TerminalMode.Single);
        if (Interface.ConnectionCancel)
          return false;
        if (TCPnet.WaitData(35, 500))
        {
          // WaitData succeeds when any queued packet is 35 bytes, so the head packet is checked
          // again before its bytes are used.
          if (TCPnet.Data[0].Length == 35)
          {
            receiveParameters = true;
            break;
          }
          else
            Log.Add("ReadControllBits Len error " + TCPnet.Data[0].Length);
        }
      }
      if (!receiveParameters)
      {
        Log.Show("Error 022. ReadControllBits error " + i);
        return false;
      }
      // 35 bytes are 23 of framing plus a 12-byte payload that starts at offset 21.
      dev.TData.ProcessData(Functions.Cut(TCPnet.Data[0], 21, 12));
      PCconOn = true;
      return true;
    }

    private static byte[] TerminalData => new byte[] { (byte)'M', (byte)'A', (byte)'G', (byte)'-', (byte)'N', (byte)'E', (byte)'T', 0x01, 0x01, (byte)'T', 0x00, 0x01, (byte)'w', 0x00, 0x00, 0x01, 0x01, 10, 13 };

    public static int RequestTerminal(int devN, Terminal.TerminalMode mode)
    {
      Log.Add(string.Format("RequestTerminal {0}", mode));

      TCPnet.BlockN++;
      // The template is patched at offset 16 with the mode, offset 8 with the device id and offset
      // 15 with the new block number; the number is returned for matching answers.
      TCPnet.Send(Functions.Update(Functions.Update(Functions.Update(TCPnet.TerminalData, new byte[] { (byte)mode }, 16), new byte[] { (byte)devN }, 8), new byte[] { TCPnet.BlockN }, 15));
      return TCPnet.BlockN;
    }

    private static byte[] CinemaModeData => new byte[] { 77, 65, 71, 45, 78, 69, 84, 46, 99, 109, 111, 100, 101, 32, 49, 10, 13 };

    public static void MakroCinemaMode(bool cm)
    {
      Log.Add("SetCinemaMode " + cm);
      Interface.CinemaMode = cm;
      byte[] data = new byte[1];
      if (cm)
        data[0] = (byte)'1';
      else
        data[0] = (byte)'0';
      // Byte 14 of the command becomes '1' or '0'; the half-second sleep is the only wait, and no
      // reply is checked.
      TCPnet.Send(Functions.Update(TCPnet.CinemaModeData, data, 14));
      Thread.Sleep(500);
      // The channels' own flags follow too: a channel's TypeN names its type only in cinema mode.
      foreach (var dev in DeviceList.Values)
      {
        dev.TData.CinemaMode = cm;
        dev.CinemaMode = cm;
      }
    }

    /// <summary>
    /// Edited values for one device. Each New flag tells SaveDevice which parts to write, and the
    /// speaker fields go with the matching preset change.
    /// </summary>
    public class DeviceChanges
    {
      public Device Device;
      public string Alias = "";
      public bool NewAlias;
      public string Ch0Type = "";
      public string Ch0Name = "";
      public string Ch0PresetName = "";
      public bool NewCh0Type;
      public bool NewCh0Name;
      public bool NewCh0PresetName;
      public string Ch1Type = "";
      public string Ch1Name = "";
      public string Ch1PresetName = "";
      public bool NewCh1Type;
      public bool NewCh1Name;
      public bool NewCh1PresetName;
      public bool Paired;
      public bool Changes;
      public string Speaker0;
      public string Imp0;
      public string Conn0;
      public string Way_Range0;
      public string Speaker1;
      public string Imp1;
      public string Conn1;
      public string Way_Range1;
    }
  }
}
