/*
 * Handles TCP communication with amplifiers over one shared socket, and keeps the device list and
 * the network state. Send clears the shared Data list, starts the receive thread on first use and
 * writes the request. The receive thread appends each chunk it reads, trimmed by PacketSpliter to
 * one framed packet. WaitData then polls that list under its lock until a packet of the wanted
 * size or a fail answer arrives. A Windows Forms timer sends a short keep-alive about every two
 * seconds while PCconOn is set, and each Send restarts that count. Failed connections and timeouts
 * lead to dialogs and to Interface.ConnectionLost.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace Cinema
{
  public static partial class TCPnet
  {
    /// <summary>
    /// Socket used by every send and by the receive thread; Connect replaces it only after a
    /// connection attempt succeeds.
    /// </summary>
    private static Socket Client;
    /// <summary>
    /// Port used by Connect; SetAmpType overwrites it with the numeric value of an AmpTypes member.
    /// </summary>
    private static int _port = 8234;

    /// <summary>
    /// Last address given to Connect, reused when Connected or Connected0 reconnect after the link
    /// drops.
    /// </summary>
    private static string _ip;
    private static bool _connected;
    /// <summary>
    /// Received packets: the receive thread appends them and WaitData and its callers read them,
    /// both under lock (Data). ClearData swaps in a new empty list before each request.
    /// </summary>
    public static List<byte[]> Data = new List<byte[]>();

    public static List<string> _test = new List<string>();
    /// <summary>
    /// When set, PacketSpliter keeps received chunks whole and PCconnection sends nothing.
    /// </summary>
    public static bool UpdateMode;

    private static byte[] XData => new byte[] { (byte)'M', (byte)'A', (byte)'G', (byte)'-', (byte)'N', (byte)'E', (byte)'T', 0x01, 0x80, (byte)'X', 0, 0, (byte)'w', 0, 0, 0x01, 10, 13 };
    private static readonly byte[] ReadData = new byte[] { (byte)'M', (byte)'A', (byte)'G', (byte)'-', (byte)'N', (byte)'E', (byte)'T', 0x01, 0x00, (byte)'R', 0x00, 0x00, 0xA0, 0x00, 0x00, 0x01, 10, 13 };

    public static System.Windows.Forms.Timer TCPtimer = new System.Windows.Forms.Timer();
    /// <summary>
    /// Enables the keep-alive. ReadControlBits sets it, and it is cleared while that exchange runs
    /// and after a send error or an own-address connect error.
    /// </summary>
    public static bool PCconOn = false;
    /// <summary>
    /// Counts 100 ms timer ticks since the last Send; Send resets it to zero.
    /// </summary>
    private static int PCconCount = 0;
    public static Dictionary<int, Device> DeviceList = new Dictionary<int, Device>();
    /// <summary>
    /// Connected3 sends zero bytes from this buffer as a probe.
    /// </summary>
    private static byte[] ZeroByte = new byte[1];

    /// <summary>
    /// Keeps the receive loop running; StartReceve sets it and StopReceve clears it.
    /// </summary>
    private static bool _receve;
    private static Thread _myReceveThread;
    /// <summary>
    /// Seven-byte marker that PacketSpliter searches for at the start of each framed packet.
    /// </summary>
    private static byte[] PacketHead = new byte[] { (byte)'M', (byte)'A', (byte)'G', (byte)'-', (byte)'N', (byte)'E', (byte)'T' };

    /// <summary>
    /// Linear scan over DeviceList that returns the first device whose IP string matches exactly,
    /// or null.
    /// </summary>
    public static Device GetDeviceByIp(string ip)
    {
      foreach (var dev in DeviceList)
        if (dev.Value.IP == ip)
          return dev.Value;
      return null;
    }

    /// <summary>
    /// Ticks every 100 ms, so the keep-alive goes out on the 21st tick, about 2.1 s after the last
    /// Send, and only while PCconOn is true.
    /// </summary>
    private static void TCPtimer_Tick(object sender, EventArgs e)
    {
      if (PCconOn == true)
      {
        PCconCount++;
        if (PCconCount > 20)
        {
          PCconCount = 0;
          PCconnection();
        }
      }
    }

    #region Network_state

    /// <summary>
    /// Runs on first use of TCPnet. A Windows Forms timer raises Tick through the message loop of
    /// the thread that created it, so the keep-alive depends on that thread pumping messages.
    /// </summary>
    static TCPnet()
    {
      TCPtimer.Interval = 100;
      TCPtimer.Tick += new System.EventHandler(TCPtimer_Tick);
      TCPtimer.Enabled = true;
      TCPtimer.Start();
    }

    /// <summary>
    /// Replaced at the start of each PingAllIps run and logged as one batch at the end.
    /// </summary>
    private static List<string> PingResult;

    /// <summary>
    /// Refreshes the interface list first, because PingAllIps iterates Net.InterfaceList. With
    /// asinc set, the pings run on a named background thread instead of blocking the caller for
    /// about ten seconds per gateway.
    /// </summary>
    public static void NetTest(bool asinc)
    {
      Net.GetNetworkInterfaceInfo();
      if (asinc == true)
      {
        Thread myPingThread = new Thread(PingAllIps);
        myPingThread.Name = "PingThread";
        myPingThread.Start();
      }
      else
        PingAllIps();
    }

    public static void PingAllIps()
    {
      PingResult = new List<string>();
      // Interfaces whose gateway text is shorter than five characters are skipped, and each
      // remaining gateway gets ten pings one second apart.
      foreach (var iface in Net.InterfaceList)
        if (iface.Gateway.ToString().Length >= 5)
        {
          for (int i = 0; i < 10; i++)
          {
            // The break only ends the current interface's loop, so each later interface adds the
            // same message once and stops.
            if (Interface.AppExit)
            {
              PingResult.Add("Ping stops due to app exit.");
              break;
            }
            PingResult.Add(PingIp(iface.Gateway));
            Thread.Sleep(1000);
          }
        }

      Log.AddRange(PingResult.ToArray());
    }

    /// <summary>
    /// Sends one synchronous echo that waits up to 3000 ms and returns a text line for the log,
    /// giving the address, reply size and round-trip time, or an error line.
    /// </summary>
    public static string PingIp(IPAddress ip)
    {
      Ping pingSender = new Ping();
      PingOptions options = new PingOptions();

      // Use the default Ttl value which is 128,
      // but change the fragmentation behavior.
      options.DontFragment = true;

      string data = "Slava Ukraini! Slava nacii! Smert vorogam! ruskii voennyi korabl idi nakhui!";
      // The text is repeated three times so the echo carries a larger payload.
      data = data + data + data;
      byte[] buffer = System.Text.Encoding.ASCII.GetBytes(data);
      int timeout = 3000;
      PingReply reply = pingSender.Send(ip.ToString(), timeout, buffer, options);
      if (reply.Status == IPStatus.Success)
        return string.Format("Ping {0} size {1} bytes, Time: {2}", reply.Address, reply.Buffer.Length, reply.RoundtripTime);
      return string.Format("Ping {0} error.", ip);
    }

    /// <summary>
    /// Reconnects to the last address when the socket reports it is not connected. The return value
    /// is the field that Connect sets when its attempt gets past the connect call; early failures
    /// leave it false.
    /// </summary>
    public static bool Connected0()
    {
      if (Client == null) return false;
      _connected = Client.Connected;
      if (!_connected)
        Connect(_ip);
      return _connected;
    }

    /// <summary>
    /// Probes the link with a zero-byte send. The Winsock would-block code 10035 still counts as
    /// connected, and any other socket error means disconnected.
    /// </summary>
    public static bool Connected3()
    {
      try
      {
        Client.Send(ZeroByte, 0, SocketFlags.None);
      }
      catch (SocketException se)
      {
        if (!se.NativeErrorCode.Equals(10035))
        {
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Poll waits up to 1000 microseconds. Readable with nothing available means the peer has
    /// closed, so it reconnects and returns that result. In every other case the link is treated as
    /// up.
    /// </summary>
    private static bool Connected()
    {
      if (Client == null) return false;
      bool part1 = Client.Poll(1000, SelectMode.SelectRead);
      bool part2 = (Client.Available == 0);
      if ((part1 && part2))
        return Connect(_ip);
      return true;
    }

    #endregion

    public static void SetAmpType(AmpTypes type)
    {
      _port = (int)type;
    }

    private static Socket tempSocket;
    private static int ConnectError = 0;

    #region Amplifier_methods

    /// <summary>
    /// Connect fails without a dialog when the user has cancelled or the address does not parse; a
    /// parse failure also raises ConnectError. When the connect call throws, the message depends on
    /// whether the target is one of this PC's own adapter addresses. On success the new socket
    /// becomes Client.
    /// </summary>
    public static bool Connect(string ip)
    {
      if (Interface.ConnectionCancel)
        return false;
      _ip = ip;
      IPEndPoint serverAddr;
      try
      {
        serverAddr = new IPEndPoint(IPAddress.Parse(ip), _port);
      }
      catch (Exception ex)
      {
        Log.Add("Connect error to ip=" + ip + ". Exception:" + ex.Message);
        ConnectError++;
        return false;
      }

      tempSocket = new Socket(serverAddr.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
      try
      {
        tempSocket.Connect(serverAddr);
      }
      catch (Exception e)
      {
        bool IpSettingsError = false;
        // IPset.GetIPs lists only what the last IPset.Read collected; if the target is one of
        // those addresses, the keep-alive is stopped and the user is asked to retry.
        foreach (var ipset in IPset.GetIPs())
          if (ip == ipset) IpSettingsError = true;
        if (IpSettingsError)
        {
          PCconOn = false;
          Log.Show("Error 030. Can't connect to amplifier (ip setings error). " + e.Message);
          ConnectionRetry();
          return false;
        }
        Log.Show("Error 024. Device not responce TCP request.");
        return false;
      }

      // Client changes only when the new socket reports connected; otherwise the previous socket
      // stays in use.
      _connected = false;
      if (tempSocket.Connected == true)
      {
        Client = tempSocket;
        _connected = true;
      }
      return _connected;
    }

    /// <summary>
    /// Ignores Connect's result; callers check the state through Connected or Client.
    /// </summary>
    public static void TryTcpConnect(string ip)
    {
      Connect(ip);
    }

    #endregion

    /// <summary>
    /// Does nothing for null data, after cancel, or when Connected cannot restore the link.
    /// Connected may reconnect first.
    /// </summary>
    public static void Send(byte[] data)
    {
      if (data == null)
        return;
      if (Interface.ConnectionCancel)
        return;
      if (Connected())
      {
        Log.Add("Send: [" + data.Length + "]> " + Functions.BytesToHex(data));
        // Clears earlier packets so that WaitData matches only answers to this request.
        ClearData();
        PCconCount = 0;
        // The receive thread is started before the write so that the reply is taken off the
        // socket.
        StartReceve();
        try
        {
          Client.Send(data);
        }
        catch (Exception e)
        {
          // A send error stops the keep-alive until ReadControlBits sets PCconOn again.
          PCconOn = false;
          Log.Show("Error 027. Send error." + e.Message);
        }
      }
    }

    public static bool Send_Wait(byte[] data, int size, bool fast)
    {
      return Send_Wait(data, size, 3000, fast);
    }

    /// <summary>
    /// Each attempt sends and then waits for a packet of the given size. After the fourth failed
    /// attempt the counter resets and the user chooses. Abort ends the loop and reports the
    /// connection lost, Ignore returns false, and Retry runs four more attempts. fast routes the
    /// send through Transmiter.SendFast instead of Send.
    /// </summary>
    public static bool Send_Wait(byte[] data, int size, int timeout, bool fast)
    {
      if (Interface.ConnectionCancel)
        return false;
      bool repeat = true;
      int tryCount = 0;
      while (repeat)
      {
        tryCount++;
        if (fast)
          Transmiter.SendFast(data);
        else
          Send(data);
        if (WaitData(size, timeout))
          return true;
        if (tryCount > 3)
        {
          tryCount = 0;
          if (Interface.ConnectionCancel)
            return false;
          DialogResult res = MessageBox.Show("Connection Error!", "Error", MessageBoxButtons.AbortRetryIgnore);
          if (res == DialogResult.Abort)
          {
            repeat = false;
            Interface.ConnectionLost();
          }
          if (res == DialogResult.Ignore)
            return false;
        }
      }
      return false;
    }

    /// <summary>
    /// Also sets Interface.AppExit, which ends WaitData, the ping loop and the receive loop.
    /// </summary>
    public static void StopReceve()
    {
      _receve = false;
      Interface.AppExit = true;
    }

    public static bool WaitData(int size)
    {
      return WaitData(size, 3000);
    }

    /// <summary>
    /// Polls Data every millisecond until timeout. The first packet decides the early exits:
    /// shorter than 18 bytes fails, and a fail command fails with its error code. Otherwise any
    /// packet of exactly size bytes succeeds. A timeout adds one to ConnectionErrors.
    /// </summary>
    public static bool WaitData(int size, int timeout)
    {
      AmpError = "";
      Time timer = new Time();
      timer.Start();
      while (timer.Delta() < timeout)
      {
        WaitTime = timer.Delta();
        if (Interface.AppExit)
          return false;
        lock (Data)
        {
          if (Data.Count > 0)
          {
            // Empty arrays from PacketSpliter land here too, so a chunk that held no complete
            // packet ends the wait with false and is removed.
            if (Data[0].Count() < 18)
            {
              Log.Add("WaitData : Answer too short = " + Data[0].Count());
              Data.RemoveAt(0);
              return false;
            }
            // Byte 18 holds the command. A fail answer (WriteMode.F, 70) carries the amplifier
            // error code in byte 21; for 0x1A, AmpError becomes "0x1a".
            if (Data[0].Count() > 18 && Data[0][18] == (byte)WriteMode.F)
            {
              AmpError = "0x" + Data[0][21].ToString("x2");
              Log.Add("WaitData : Answer-Fail AmpError=" + AmpError);
              Data.RemoveAt(0);
              return false;
            }
            // size 5 accepts any complete packet at the head: 23 bytes plus its own length byte,
            // so length byte 12 means 35 bytes.
            if (size == 5 && Data[0].Count() == 23 + Data[0][20])
              return true;
            foreach (var packet in Data)
              if (packet.Count() == size)
              {
                Log.Add("WaitData (" + WaitTime + " ms , " + Data[0].Count() + " b)");
                return true;
              }
          }
          // Keeps the list from growing without limit by dropping the entry at index 10 whenever
          // more than ten are queued.
          if (Data.Count > 10)
          {
            Log.Add(string.Format("WaitData Data.Count={0} remove at [10]", Data.Count()));
            Data.RemoveAt(10);
          }
        }
        Thread.Sleep(1);
      }
      Log.Add("WaitData timeout " + timeout + " ms");
      ConnectionErrors++;
      return false;
    }

    /// <summary>
    /// Starts at most one receive thread; the flag is only cleared by StopReceve, so later Sends
    /// reuse the running thread.
    /// </summary>
    private static void StartReceve()
    {
      if (!_receve)
      {
        _receve = true;
        _myReceveThread = new Thread(Receve);
        _myReceveThread.Name = "ReceveThread";
        _myReceveThread.Start();
      }
    }

    /// <summary>
    /// Busy-polls Client.Available without sleeping. Each read becomes one Data entry, so two
    /// packets that arrive in one read are stored as the first framed packet only.
    /// </summary>
    public static void Receve()
    {
      while (_receve && !Interface.AppExit)
      {
        if (Client.Available > 0)
        {
          byte[] buffer = new byte[Client.Available];
          Client.Receive(buffer);
          lock (Data)
            Data.Add(PacketSpliter(buffer));
          Log.Add("Receve [0x" + buffer.Length.ToString("x4") + "]> " + Functions.BytesToHex(buffer));
        }
      }
    }

    /// <summary>
    /// Unless in update mode, returns the first framed packet found: the header, 23 bytes of
    /// framing including the length byte at header+20, plus that many payload bytes. A chunk
    /// shorter than 23 bytes, or without a full packet, gives an empty array. Example: header at 0
    /// and data[20]=12 give bytes 0..34.
    /// </summary>
    private static byte[] PacketSpliter(byte[] data)
    {
      if (UpdateMode)
        return data;
      byte[] packet = new byte[0];
      if (data.Length < 23)
        return packet;
      int start = Functions.IndexOf(data, PacketHead);
      if (start == -1)
        return packet;
      if (start + 20 >= data.Length)
        return packet;
      if (start + 23 + data[start + 20] > data.Length)
        return packet;
      int len = 23 + data[start + 20];
      packet = Functions.Cut(data, start, len);
      return packet;
    }

    /// <summary>
    /// Block counter sent by RequestTerminal; as a byte it wraps from 255 to 0.
    /// </summary>
    private static byte BlockN = 0;


    public static int ConnectionErrors
    {
      get { return connectionErrors; }
      set
      {
        connectionErrors = value;
      }
    }

    /// <summary>
    /// Cancel in the dialog reports the connection as lost; Retry just returns, so the caller
    /// decides whether to try again.
    /// </summary>
    public static void ConnectionRetry()
    {
      if (Interface.ConnectionCancel)
        return;
      if (MessageBox.Show("Connection error count exceeded try limit. Retry connect or cancel ?",
      "Error!", MessageBoxButtons.RetryCancel) == DialogResult.Cancel)
        Interface.ConnectionLost();
    }

    public static int WaitTime = 0;
    private static string AmpError = "";
    private static int connectionErrors = 0;

    /// <summary>
    /// Assigns a new empty list instead of clearing the old one, so code still holding the previous
    /// list keeps its contents.
    /// </summary>
    public static void ClearData()
    {
      lock (Data)
        Data = new List<byte[]>();
    }


        /// <summary>
        /// Applies each flagged change to the in-memory device and then writes it. The write steps
        /// run even after an earlier one fails, and each failure appends its tag to ErrorMess. The
        /// result is true only when no write failed.
        /// </summary>
        public static bool SaveDevice(DeviceChanges changes)
        {
            var dev = changes.Device;
            string ErrorMess = "";
            string executeMess = "";
            if (changes.NewAlias)
            {
                executeMess += 'A';
                dev.Alias = changes.Alias;
                if (!TCPnet.WriteAlias(dev)) ErrorMess += 'A';
            }
            // Type and name share one stored block, so a change to either rewrites both.
            if (changes.NewCh0Type | changes.NewCh0Name)
            {
                executeMess += "C0";
                dev.CL[0].Type = changes.Ch0Type;
                dev.CL[0].Name = changes.Ch0Name;
                if (!TCPnet.WriteChTypeName(dev.CL[0])) ErrorMess += "C0";
            }
            if (changes.NewCh1Type | changes.NewCh1Name)
            {
                executeMess += "C1";
                dev.CL[1].Type = changes.Ch1Type;
                dev.CL[1].Name = changes.Ch1Name;
                if (!TCPnet.WriteChTypeName(dev.CL[1])) ErrorMess += "C1";
            }
            if (changes.NewCh0PresetName)
            {
                executeMess += "P0";
                if (!TCPnet.WriteChPresetName(dev, 0, changes.Ch0PresetName)) ErrorMess += "P0";
                // Speaker, impedance, connector and range are updated in memory whatever the
                // preset write returned.
                dev.CL[0].Speaker = changes.Speaker0;
                dev.CL[0].Imp = changes.Imp0;
                dev.CL[0].Conn = changes.Conn0;
                dev.CL[0].Way_Range = changes.Way_Range0;
            }
            if (changes.NewCh1PresetName)
            {
                executeMess += "P1";
                if (!TCPnet.WriteChPresetName(dev, 1, changes.Ch1PresetName)) ErrorMess += "P1";
                dev.CL[1].Speaker = changes.Speaker1;
                dev.CL[1].Imp = changes.Imp1;
                dev.CL[1].Conn = changes.Conn1;
                dev.CL[1].Way_Range = changes.Way_Range1;
            }
            if (ErrorMess.Length > 0) return false;
            return true;
        }

    #region WriteData

    static void __TCPnet_End() { }

    /// <summary>
    /// Alias is cut to 10 UTF-8 bytes (whole characters) and stored as length byte + UTF-8 at
    /// 13982 (0x3688 + 22), so it never runs into preset slot 0 at 13993.
    /// </summary>
    public static bool WriteAlias(Device dev)
    {
      string alias = Functions.CutUtf8(dev.Alias, 10);
      byte[] aliasData = System.Text.Encoding.UTF8.GetBytes(alias);
      aliasData = Functions.BytesAdd((new byte[] { (byte)aliasData.Length }), aliasData);
      Log.Add("WriteAlias dev=" + dev + " alias=" + alias);
      if (!WriteEEPROM(dev.Id, 13982, aliasData))
        return false;
      return true;
    }

    /// <summary>
    /// The 3-character type and the name are stored together as length byte + UTF-8, cut to the
    /// block's 10 bytes. Channel 0 is at 13960 (0x3688) and channel 1 at 13971 (+11), matching the
    /// offsets ParceChTypeName reads.
    /// </summary>
    public static bool WriteChTypeName(Device.Channel chan)
    {
      string temp = "";
      // The 3-character type and the name are joined before cutting, so type "LCR" with name
      // "MainLeftSpk" is stored as "LCRMainLef".
      temp = Functions.CutUtf8(chan.Type + chan.Name, 10);
      Log.Add(string.Format("WriteChTypeName D={0} C={1} N={2}", chan.Device.Id, chan.Id, temp));
      byte[] newNameBin = System.Text.Encoding.UTF8.GetBytes(temp);
      newNameBin = Functions.BytesAdd((new byte[] { (byte)newNameBin.Length }), newNameBin);
      int addr = -1;
      switch (chan.Id)
      {
        case 0: addr = 13960; break;
        case 1: addr = 13971; break;
      }
      Log.Add("WriteChTypeName data=" + Functions.BytesToHex(newNameBin));
      if (!TCPnet.WriteEEPROM(chan.Device.Id, addr, newNameBin))
        return false;
      return true;
    }

    /// <summary>
    /// Names shorter than five characters are rejected without a message. A name that is not on the
    /// device can be loaded into a free slot from matching .prst files, or from a file the user
    /// picks, before its number is assigned to the channel.
    /// </summary>
    public static bool WriteChPresetName(Device dev, int chN, string pName)
    {
      if (pName.Length < 5)
        return false;
      int presetN = dev.PresetN(pName);

      // Slots run 0 to 49; PresetN returns -1 when the name is not among the device's preset
      // names.
      if (presetN < 0 || 49 < presetN)
      {
        Log.Add("Error 026. Write Preset (" + pName + ")");
        if (Log.Show("No preset " + pName + " in amplifier. Do you want to load preset from file?", "Error 026", System.Windows.Forms.MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.No)
          return false;
        // The free slot is chosen before the file search and is the target for either load path.
        presetN = Presets.PresetFreeN(dev);
        var fileList = DOS.FindFiles("*.prst");
        Log.Add("Presets found " + fileList.Length);
        var fileCandidates = new List<string>();
        Log.Add("Mask=" + Functions.Cleen(pName + dev.Model));
        for (int i = 0; i < fileList.Length; i++)
        {
          Log.Add(Functions.Cleen(fileList[i]));
          // A file matches when its cleaned path contains the cleaned preset name joined with the
          // device model.
          if (Functions.Cleen(fileList[i]).Contains(Functions.Cleen(pName + dev.Model)))
            fileCandidates.Add(fileList[i]);
        }
        Log.Add("Presets match " + fileCandidates.Count());
        if (!Presets.LoadPresetFromFiles(dev, fileCandidates.ToArray(), presetN, pName))
        {
          if (Log.Show("There is no preset " + pName + " in programm folder. Do you want to load preset manually?",
                          "Warning!", MessageBoxButtons.YesNo) == DialogResult.No)
            return false;
          if (Presets.LoadPresetFromFile(dev, Presets.OpenPresetFile(pName), presetN, pName, false) == -1)
            return false;
        }
      }
      return WriteChPresetN(dev, presetN, chN);
    }

    /// <summary>
    /// Stores the preset number in memory first, then writes it as one EEPROM byte at 8756 plus the
    /// channel number. For example, channel 1 with preset 7 writes the byte 7 at 8757. Out-of-range
    /// values are logged and return false before anything changes.
    /// </summary>
    public static bool WriteChPresetN(Device dev, int pN, int chN)
    {
      if (pN < 0 || 49 < pN)
      {
        Log.Add("Error: WriteChPresetN pN=" + pN);
        return false;
      }
      if (chN < 0 || 1 < chN)
      {
        Log.Add("Error 27. WriteCh1PresetName ch=" + chN);
        return false;
      }
      switch (chN)
      {
        case 0: { dev.CL[0].PresetN = pN; } break;
        case 1: { dev.CL[1].PresetN = pN; } break;
        case 2: { dev.CL[2].PresetN = pN; } break;
        case 3: { dev.CL[3].PresetN = pN; } break;
      }

      int addr = -1;
      switch (chN)
      {
        case 0: addr = 8756; break;
        case 1: addr = 8757; break;
        case 2: addr = 8758; break;
        case 3: addr = 8759; break;
      }
      Log.Add("WriteChPresetN dev=" + dev.Id + " chN=" + chN + " N=" + pN);
      return WriteEEPROM(dev.Id, addr, new byte[] { (byte)pN });
    }
    #endregion

    #region ReadData

    /// <summary>
    /// The non-short-circuit &amp;= reads every device even after one fails; the result is true
    /// only if all succeeded.
    /// </summary>
    public static bool ReadChannelSelectorAll()
    {
      bool ret = true;
      foreach (var dev in DeviceList.Values)
        ret &= ReadChannelSelector(dev);
      return ret;
    }

    /// <summary>
    /// Reads the device's DSelector byte, then four bytes per channel at the indirect address from
    /// that channel's ADDR_DSP_SELECT_ADAU. Any failed read stops the rest and returns false.
    /// </summary>
    public static bool ReadChannelSelector(Device dev)
    {
      Log.Add("ReadChannelSelectors");
      Answer answer = ReadDevice(dev.Id, TCPnet.Chip.EEPROM_0xA0, Addr_DSelector);
      if (answer == null || answer.Error == true || answer.Data == null || answer.Command == (byte)WriteMode.F)
      {
        Log.Add("ReadDevice Error");
        return false;
      }
      else
      {
        dev.DSelector = answer.Data[0];
        Log.Add(string.Format("D({0})DSelector={1}", dev.Id, dev.DSelector));
      }
      TCPnet.Address addr_CHan0dselect = new TCPnet.Address(AddressMethod.Indirect, dev.CL[0].ADDR_DSP_SELECT_ADAU, 4);
      answer = ReadDevice(dev.Id, TCPnet.Chip.EEPROM_0xA0, addr_CHan0dselect);
      if (answer == null || answer.Command == (byte)WriteMode.F || answer.Error == true)
      {
        Log.Add("ReadDevice Error");
        return false;
      }
      dev.CL[0].ASelectorBin = answer.Data;
      // Only the low two bits of the last byte are kept: 0x06 gives 2, which is
      // DASelectorMode.Digital.
      dev.CL[0].ASelector = (byte)(dev.CL[0].ASelectorBin[3] & 3);
      Log.Add(string.Format("D({0})Ch(0)ASelector={1}", dev.Id, dev.CL[0].ASelector));

      TCPnet.Address addr_CHan1dselect = new TCPnet.Address(AddressMethod.Indirect, dev.CL[1].ADDR_DSP_SELECT_ADAU, 4);
      answer = ReadDevice(dev.Id, TCPnet.Chip.EEPROM_0xA0, addr_CHan1dselect);
      if (answer == null || answer.Command == (byte)WriteMode.F || answer.Error == true)
      {
        Log.Add("ReadDevice Error");
        return false;
      }
      dev.CL[1].ASelectorBin = answer.Data;
      dev.CL[1].ASelector = (byte)(dev.CL[1].ASelectorBin[3] & 3);
      Log.Add(string.Format("D({0})Ch(1)ASelector={1}", dev.Id, dev.CL[1].ASelector));
      return true;
    }

    /// <summary>
    /// Reads two bytes from address 0x0006 of the XMEGA chip; a read error shows Error 029 and
    /// leaves the device unchanged.
    /// </summary>
    public static bool ReadAMPmode(Device dev)
    {
      Answer answer = ReadDevice(dev.Id, TCPnet.Chip.XMEGA__0x77, AddrAmpMode);
      if (answer.Error)
      {
        Log.Show("Error 029. ReadAMPmode Device " + dev.Id);
        return false;
      }
      // AmpModeBin must be stored before AmpMode is assigned, because the AmpMode setter decodes
      // its name from these bytes.
      dev.AmpModeBin = answer.Data;
      // The bytes form a big-endian code: 0x45, 0x01 give 0x4501, which is AmpModeEnum.d51.
      int code = answer.Data[0] * 256 + answer.Data[1];
      dev.AmpMode = AmpModeEnum.Null;
      try
      {
        dev.AmpMode = (AmpModeEnum)code;
      }
      catch { }
      return true;
    }

    #endregion

    #region Samples_methods

    /// <summary>
    /// Sends the mode name as a text command ending in a backslash. No reply is awaited; the
    /// one-second sleep is the only pause before the next command.
    /// </summary>
    public static void MakroAudioMode(AmpModeEnumStr mode)
    {
      string command = "MAG-NET.in " + mode.ToString() + "\\";
      Log.Add("Send: " + command);
      TCPnet.Send(System.Text.Encoding.UTF8.GetBytes(command));
      Thread.Sleep(1000);
    }

    /// <summary>
    /// Same text framing as MakroAudioMode, but with a free-form command string.
    /// </summary>
    public static void SendAmpMode(string command)
    {
      string send = "MAG-NET.in " + command + "\\";
      Log.Add("Send: " + send);
      TCPnet.Send(System.Text.Encoding.UTF8.GetBytes(send));
      Thread.Sleep(1000);
    }

    /// <summary>
    /// Reads the 33-byte name area and parses channel 0 from offset 0 and channel 1 from offset 11;
    /// a read error leaves the device untouched.
    /// </summary>
    public static void ReadChannelsTypeName(Device dev)
    {
      Answer answer = ReadDevice(dev.Id, TCPnet.Chip.EEPROM_0xA0, AddrChTypeName);
      if (answer.Error)
        return;
      dev.ChNameBin = answer.Data;
      ParceChTypeName(dev, 0, 0);
      ParceChTypeName(dev, 1, 11);
    }

    public static void ParceChTypeName(Device dev, int chN, int startByte)
    {
      // Parses only a complete 33-byte buffer.
      if (dev.ChNameBin.Length != AddrChTypeName.Len) return;
      byte[] data = dev.ChNameBin;

      // Each block is a length byte followed by UTF-8. The first three characters are the type and
      // the rest is the name, so length 7 with "LCRMain" gives type "LCR" and name "Main".
      int nameLen = data[startByte];
      byte[] nameBin = Functions.Cut(data, startByte + 1, nameLen);
      string nameAll = System.Text.Encoding.UTF8.GetString(nameBin);
      string typeStr = "";
      typeStr = nameAll.Substring(0, Math.Min(3, nameLen));
      string typeName = "";
      if (nameLen > 3)
        typeName = nameAll.Substring(Math.Min(3, nameLen));
      dev.CL[chN].Type = typeStr;
      dev.CL[chN].Name = typeName;
    }

    #endregion

    /// <summary>
    /// Wraps a received frame: device id, hardware, firmware and serial come from the frame header,
    /// and the model string spans the frame's whole data length. Only the byte-array constructor
    /// fills the model.
    /// </summary>
    public class PasportClass
    {
      private FrameInClass frameIn;
      private BaseData baseData;
      private StringData model;

      public PasportClass()
      {
        frameIn = new FrameInClass();
      }

      public PasportClass(byte[] data)
      {
        frameIn = new FrameInClass(data);
        baseData = new BaseData(frameIn.FrameData);
        model = new StringData(baseData, 0, frameIn.DataLen);
      }

      public string Model
      {
        get { return model.Value; }
      }

      public int DeviceId
      {
        get { return frameIn.DeviceId; }
      }

      public int Hw
      {
        get { return frameIn.Hw; }
      }

      public int Fw
      {
        get { return frameIn.Fw; }
      }

      public byte[] Serial
      {
        get { return frameIn.Serial; }
      }
    }
  }
}
