/*
 * Finds network modules over UDP, then reads, rewrites, resets and switches the work mode of each
 * one it finds. SearchDC opens one socket for each pair of protocol port and local address. It
 * starts a background thread that polls every socket and queues each received datagram on that
 * connection's Data list, and then sends search packets on one Windows Forms timer while a second
 * timer parses the queues into Device entries keyed by MAC text. Each device found gets its own
 * socket. Later commands (ReadDevice, SaveDevice, SetServerMode, Blink) send a framed request
 * through that socket and poll the same queue for the reply. In this file only the receiver thread
 * reads the sockets, so StartMultiReceive must be running before any reply can be seen.
 */
using System.Windows.Forms;
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Net.NetworkInformation;
using System.Linq;

namespace Cinema
{
	public static class UDPnet
	{
		public delegate void Dshow();
		public delegate void NewDeviceDelegate(Device udev);

		/// <summary>
		/// Selects the checksum rule used by CheckSum and CheckSumByte: Write adds bytes from index
		/// 1 onward, and Read subtracts them.
		/// </summary>
		public enum CSMethod { Read, Write } //метод расчета контрольной суммы

		/// <summary>
		/// Set by SetShow; ShowDevices calls it without a null check, so SetShow has to run before
		/// SearchDC or any other caller of ShowDevices.
		/// </summary>
		private static Dshow _show;
		/// <summary>
		/// Raised by MultiParseSearch once for each MAC it has not seen before, on the thread that
		/// runs the parse timer, including for devices whose name keeps them out of DeviceList.
		/// </summary>
		public static event NewDeviceDelegate NewDeviceEvent;
		private static Thread _multiThread;
		public static byte[] LastSent;
		private static NetworkInterface[] InterfacesList;
		public static DeviceDataReceived DeviceDataReceived;
		public static ConnectionDataReceived ConnectionDataReceived;
		/// <summary>
		/// The device whose queue Answer inspects; ReadDevice, SaveDevice and SetServerMode
		/// overwrite it, so Answer always looks at the most recent of those devices.
		/// </summary>
		private static Device udevice;
		/// <summary>
		/// Next local port UDPlocal tries to bind. Each bind moves it one past the port it used, so
		/// local ports keep growing for the rest of the run.
		/// </summary>
		static int localPort = 55550;
		/// <summary>
		/// Remote protocol ports that SearchDC searches on; UDPlocal maps 1500 to EtherTypes.S2 and
		/// any other port to E2.
		/// </summary>
		public static int[] UDPports = new int[] { 1901, 1500 };

		/// <summary>
		/// Search sockets, one for each pair of port and local address; every access in this file
		/// takes a lock on the list itself.
		/// </summary>
		public static List<UDPconnection> UDPconnections = new List<UDPconnection>();

		static readonly int BlinkPort = 8234;
		private static string BlinkString = "MAG-NET.led///";
		/// <summary>
		/// Keyed by Device.MacStr. ClearDevices replaces the whole dictionary rather than emptying
		/// it.
		/// </summary>
		public static Dictionary<string, Device> DeviceList = new Dictionary<string, Device>(); //список устройств
		private static UdpClient _udp = new UdpClient();

		/// <summary>
		/// Holds the same bytes as AnswerLoginError; WaitRead and MultiParceRead compare a whole
		/// received packet against it.
		/// </summary>
		private static byte[] PassErrorData { get { return new byte[] { 0xff, 0x01, 0x03, 0x50 }; } }
		/// <summary>Where UDP requests go (config.ini): the broadcast address, or one module's address.</summary>
		private static IPAddress SearchAddress { get { return IPAddress.Parse(AppConfig.Data.UdpAddress); } }
		/// <summary>
		/// E2 and ED2 have the same value, so a connection can never be told apart as ED2;
		/// SaveDevice's switch handles only S2 and E2.
		/// </summary>
		public enum EtherTypes { S2 = 1500, E2 = 1901, ED2 = 1901 }
		public enum WorkMode { UDP = 0, TCP_Client = 1, UDP_Server = 2, TCP_Server = 3, HTTPD_Client = 4 }
		/// <summary>
		/// These headers are properties that build a new array on each read, so MultiWriteBin can
		/// overwrite byte 1 without affecting later calls. HeadStorageData below is a field, so
		/// that overwrite stays on its single shared array.
		/// </summary>
		private static byte[] SearchData { get { return new byte[] { 0xff, 0x01, 0x01, 0x02 }; } }
		private static byte[] HeadResetData { get { return new byte[] { 0xff, 0x13, 0x02 }; } }
		private static byte[] HeadReadData { get { return new byte[] { 0xff, 0x13, 0x03 }; } }
		private static byte[] HeadWriteBasicData { get { return new byte[] { 0xff, 0x13, 0x05 }; } }
		private static byte[] HeadStorageData = new byte[] { 0xff, 0x13, 0x04 };
		private static byte[] HeadWritePortData { get { return new byte[] { 0xff, 0x56, 0x06 }; } }
		private static byte[] HeadWriteCloudDataS2 { get { return new byte[] { 0xff, 0x56, 0x0c }; } }
		private static byte[] HeadWriteCloudDataED2 { get { return new byte[] { 0xff, 0x56, 0x10 }; } }
		private static void Log(string line)
		{
			UDPLog.Add(line);
		}
		#region Служебный вывод
		/// <summary>
		/// Служебный вывод
		/// </summary>
		public static class UDPLog
		{
			private static List<string> log = new List<string>();
			/// <summary>
			/// Keeps a local copy of the line and forwards it to the application log with a "UDP:"
			/// prefix.
			/// </summary>
			public static void Add(string text)
			{
				log.Add(text);
				Cinema.Log.Add("UDP:" + text);
			}
			public static void Clear()
			{
				log.Clear();
			}
			public static string[] ToArray()
			{
				return log.ToArray();
			}
			/// <summary>
			/// Records the text and shows a modal message box, which blocks whichever thread calls
			/// it until the box is closed.
			/// </summary>
			public static void Show(string text)
			{
				log.Add(text);
				MessageBox.Show(text);
			}
		}
		#endregion
		/// <summary>
		/// Diagnostic dump: stores every network interface in InterfacesList and logs its
		/// addresses, flags and statistics. Nothing is returned or changed apart from the stored
		/// list.
		/// </summary>
		private static void GetNetworkInterfaces()
		{
			#region GetNetworkInterfaces

			InterfacesList = NetworkInterface.GetAllNetworkInterfaces();
			foreach (NetworkInterface ni in InterfacesList)
			{
				Log("Network ********************************");
				Log("NetworkInterface " + ni.Name);
				Log("Description " + ni.Description);


				Log("GetIPProperties-AnycastAddresses " + ni.GetIPProperties().AnycastAddresses);
				Log("GetIPProperties-DhcpServerAddresses ");
				foreach (var DhcpServerAddress in ni.GetIPProperties().DhcpServerAddresses)
				{
					Log("GetIPProperties-DhcpServerAddresses " + DhcpServerAddress.ToString());
				}

				Log("GetIPProperties-DnsAddresses ");
				foreach (var DnsAddress in ni.GetIPProperties().DnsAddresses)
				{
					Log("GetIPProperties-DnsAddresses " + DnsAddress.ToString());
				}
				Log("GetIPProperties-DnsSuffix " + ni.GetIPProperties().DnsSuffix);

				Log("GetIPProperties-GatewayAddresses " + ni.GetIPProperties().GatewayAddresses);
				foreach (GatewayIPAddressInformation g in ni.GetIPProperties().GatewayAddresses)
				{
					Log("GetIPProperties-GatewayAddresses " + g.Address.ToString());
				}

				Log("GetIPProperties-IsDhcpEnabled " + ni.GetIPProperties().GetIPv4Properties().IsDhcpEnabled.ToString());

				Log("GetIPProperties-IsDnsEnabled " + ni.GetIPProperties().IsDnsEnabled.ToString());

				Log("GetIPProperties-IsDynamicDnsEnabled " + ni.GetIPProperties().IsDynamicDnsEnabled.ToString());

				Log("GetIPProperties-MulticastAddresses " + ni.GetIPProperties().MulticastAddresses);
				foreach (MulticastIPAddressInformation g in ni.GetIPProperties().MulticastAddresses)
				{
					Log("GetIPProperties-MulticastAddresses " + g.Address.ToString());
				}
				Log("GetIPProperties-UnicastAddresses" + ni.GetIPProperties().UnicastAddresses);
				foreach (UnicastIPAddressInformation u in ni.GetIPProperties().UnicastAddresses)
				{
					Log("GetIPProperties-UnicastAddresses " + u.Address.ToString());
				}

				Log("GetIPStatistics " + ni.GetIPStatistics());
				Log("GetIPv4Statistics " + ni.GetIPv4Statistics());
				Log("GetPhysicalAddress " + ni.GetPhysicalAddress());
				Log("GetType " + ni.GetType());
				Log("Id " + ni.Id);
				Log("IsReceiveOnly " + ni.IsReceiveOnly.ToString());
				Log("NetworkInterfaceType " + ni.NetworkInterfaceType);
				Log("OperationalStatus " + ni.OperationalStatus);
				Log("Speed " + ni.Speed);
				Log("SupportsMulticast " + ni.SupportsMulticast.ToString());
			}


			#endregion
		}
		/// <summary>
		/// Starts a fresh search. It restarts the log clock, drops the old devices, refreshes the
		/// display and closes the old search sockets before opening new ones. Connections are
		/// created for each port and each local IP, so 2 ports and 3 local addresses give 6
		/// sockets. The receiver thread starts before the first search packet goes out, so early
		/// replies are not missed.
		/// </summary>
		public static void SearchDC()
		{
			UDPLog.Add("MultiSearch");
			T.Start();
			ClearDevices();
			ShowDevices();
			ClearConnections();

			foreach (int port in UDPports)
			{
				foreach (IPAddress ip in Net.GetAllIP())
				{
					UDPconnection con = UDPlocal(ip, port);

					lock (UDPconnections) { UDPconnections.Add(con); }
				}
			}
			UDPLog.Add($"T={T.Delta ()} StartMultiReceive ");
			StartMultiReceive();
			SendMultiSearch();
		}

		/// <summary>
		/// All sockets are closed first and then disposed, all while the list lock is held.
		/// </summary>
		private static void ClearConnections()
		{
			lock (UDPconnections)
			{
				foreach (UDPconnection con in UDPconnections)
				{
					con.sender.Close();
				}
				foreach (UDPconnection con in UDPconnections)
				{
					con.sender.Dispose();
				}
				// Emptied under the lock, so the receiver thread never polls a disposed socket.
				UDPconnections.Clear();
			}
		}
		/// <summary>
		/// Binds a new socket on the given local address. The port starts at localPort and goes up
		/// by one after each failed bind until a bind succeeds; the loop has no upper limit. The
		/// remote endpoint always points at SearchAddress on the requested protocol port.
		/// </summary>
		public static UDPconnection UDPlocal(IPAddress ip, int remotePort)
		{
			UDPconnection connection = new UDPconnection();
			bool BindError = true;
			while (BindError)
			{
				try
				{
					connection.LocalEp = new IPEndPoint(ip, localPort);
					connection.sender = new UdpClient(connection.LocalEp);
					BindError = false;
				}
				catch
				{
					localPort++;
				}
			}

			// Post-increment: if 55550 fails and 55551 binds, the connection records 55551 and
			// localPort becomes 55552 for the next call.
			connection.localPort = localPort++;
			connection.remotePort = remotePort;
			connection.EtherType = remotePort == 1500 ? EtherTypes.S2 : EtherTypes.E2;
			connection.RemoteEp = new IPEndPoint(SearchAddress, remotePort);

			// The constructor already gives Data a list, so the lock has an object to take before
			// the list is replaced.
			lock (connection.Data) { connection.Data = new List<byte[]>(); }

			UDPLog.Add("new connection " + connection.localPort + " <-> " + connection.remotePort);

			return connection;
		}
		#region Multi

		/// <summary>
		/// Shared clock whose Delta values stamp the log lines; SearchDC restarts it at the start
		/// of each search.
		/// </summary>
		private static Time T = new Time();
		#region Receive
		/// <summary>
		/// _multiListen keeps the receiver loop running. _receiveStarted is the handshake
		/// StartMultiReceive spins on; the thread sets it after its first full pass and clears it
		/// on exit.
		/// </summary>
		private static bool _multiListen = false;
		private static bool _receiveStarted = false;
		public static void StopMultiReceive()
		{
			_multiListen = false;
		}
		/// <summary>
		/// Starts the receiver thread only when none is listening. It then busy-waits until the
		/// thread has completed one polling pass, so when it returns every current socket has been
		/// checked at least once.
		/// </summary>
		public static void StartMultiReceive()
		{
			UDPLog.Add($"StartMultiReceive UDPconnections={UDPconnections.Count}");
			if (_multiListen == false)
			{
				_multiListen = true;
				_multiThread = new Thread(MultiReceive);
				_multiThread.Name = "MultiReceiver";
				_multiThread.Start();
			}
			//ждем запуска
			while (_receiveStarted == false) ;
			Thread.Sleep(200);
		}
		/// <summary>
		/// Receiver loop. It polls every device socket and then every search socket, and reads only
		/// those with bytes available, so Receive has a datagram waiting and does not sit idle.
		/// Each datagram is appended to its connection's Data queue. The loop runs until
		/// StopMultiReceive or application exit and sleeps 1 ms between passes.
		/// </summary>
		private static void MultiReceive()
		{
			UDPLog.Add("T=" + T.Delta() + " Start MultiReceive Thread : listen=" + _multiListen + " exit=" + Interface.AppExit);

			while (_multiListen && !Interface.AppExit)
			{

				lock (DeviceList)
				{
					foreach (Device dev in DeviceList.Values)
					{
						if (dev.connection.sender.Available > 0)
						{
							// Receive overwrites RemoteEp with the sender's endpoint;
							// SendSearchAll later resets it to the search address.
							byte[] data = dev.connection.sender.Receive(ref dev.connection.RemoteEp);
							lock (dev.connection.Data) { dev.connection.Data.Add(data); }
							UDPLog.Add($"T=" + T.Delta() + $" Device MReceve ms {dev.connection.LocalEp}<-{dev.connection.RemoteEp} [{data.Length}] " + Functions.BytesToHex(data));
						}
					}
				}
				lock (UDPconnections)
				{
					foreach (UDPconnection con in UDPconnections)
					{
						if (con.sender.Available > 0)
						{

							byte[] data = con.sender.Receive(ref con.RemoteEp);
							lock (con.Data) { con.Data.Add(data); }


							UDPLog.Add($"T=" + T.Delta() + $" Connection MReceve  ms {con.Data.Count} " + $"{con.LocalEp}<-{con.RemoteEp} [{data.Length}] " + Functions.BytesToHex(data));
						}
					}
				}
				Thread.Sleep(1);

				// Set only after the first pass through both lists, which is the point
				// StartMultiReceive waits for.
				if (_receiveStarted == false)
				{
					UDPLog.Add("Start MultiReceive Thread - Ok");
					_receiveStarted = true;
				}
			}
			// Cleared on exit, so a later StartMultiReceive waits for the new thread rather than
			// the old one.
			_receiveStarted = false;
			UDPLog.Add("Stop MultiReceive Thread");
		}
		private static Time SendTime = new Time();


		private static int SearchTick;
		private static int ParseCount;
		private static int ParseInterval = 10; //мсек между парсингами
		/// <summary>
		/// With SearchCount 3 the search timer interval is 8000 / 3 = 2666 ms, and ParseCount
		/// becomes 8000 / 10 = 800.
		/// </summary>
		private static int SearchTime = 8000; //время в мсек в течении которого проходит поиск
		private static int SearchCount = 3; //количество посылок поиска невзирая на время

		private static System.Windows.Forms.Timer ParseTimer = new System.Windows.Forms.Timer();
		private static System.Windows.Forms.Timer SearchTimer = new System.Windows.Forms.Timer();

		/// <summary>
		/// Runs once directly from SendMultiSearch with tick 0, and then on each timer tick. Ticks
		/// 0 to 3 each send a search, which is four sends at about 0, 2.7, 5.3 and 8 s; when
		/// SearchTick reaches 4 the next tick stops searching and parsing.
		/// </summary>
		private static void SearchTimerHandler(Object sender, EventArgs e)
		{
			if (SearchTick > SearchCount)
			{
				StopSearch();
				return;
			}
			SendSearchAll(SearchTick.ToString());
			SearchTick++;
		}
		/// <summary>
		/// Stopping the search also stops the parse timer and empties the device queues through
		/// StopParsing.
		/// </summary>
		public static void StopSearch()
		{
			UDPLog.Add(" * * * StopSearch * * * ");
			SearchTimer.Enabled = false;
			SearchTimer.Stop();
			StopParsing();
		}
		#endregion
		#region Send
		/// <summary>
		/// Arms the two Windows Forms timers, so their handlers run on the UI thread, and sends the
		/// first search at once. Progress.Show is called last with SearchProgress.
		/// </summary>
		private static void SendMultiSearch()
		{
			UDPLog.Add($"T=" + T.Delta() + $" SendMultiSearch to {UDPconnections.Count()} connections");
			ParseCount = SearchTime / ParseInterval;
			ParseTimer.Enabled = true;
			ParseTimer.Interval = ParseInterval;
			// Removing the handler before adding it keeps exactly one subscription when searches
			// are repeated.
			ParseTimer.Tick -= ParceTimerHandler;
			ParseTimer.Tick += ParceTimerHandler;
			ParseTimer.Start();
			SearchTick = 0;

			SearchTimer.Enabled = true;
			SearchTimer.Interval = SearchTime / SearchCount;
			SearchTimer.Tick -= SearchTimerHandler;
			SearchTimer.Tick += SearchTimerHandler;
			SearchTimer.Start();
			SearchTimerHandler(null, null);
			Progress.Show(Interface.MainForm, "Search...", SearchProgress);
		}
		/// <summary>
		/// Reports progress values 1 to 99 with a 10 ms sleep between them, about one second in
		/// total; it does not depend on search results.
		/// </summary>
		private static ExitStatus SearchProgress(Progress.StageDelegate progressStage)
		{
			for (int i = 1; i < 100; i++)
			{
				progressStage.Invoke(i);
				Thread.Sleep(10);
			}
			return ExitStatus.Ok;
		}


		/// <summary>
		/// Sends one search packet on every search socket while holding the list lock.
		/// </summary>
		private static void SendSearchAll(string comment)
		{

			UDPLog.Add($"T=" + T.Delta() + $" SendSearchAll {comment}");
			lock (UDPconnections)
			{
				foreach (var con in UDPconnections)
				{
					// Resets the endpoint that the receiver overwrote with the last replier's
					// address.
					con.RemoteEp = new IPEndPoint(SearchAddress, con.remotePort);
					Send(con, UDPnet.SearchData, "Search");
				}
			}
		}
		#endregion
		#region Parsing
		/// <summary>
		/// Runs every 10 ms while parsing is enabled.
		/// </summary>
		private static void ParceTimerHandler(Object sender, EventArgs e)
		{
			MultiParseSearch();
		}
		/// <summary>
		/// Stops parsing and empties the queues of every device in DeviceList; the search sockets'
		/// queues are left alone.
		/// </summary>
		public static void StopParsing()
		{
			UDPLog.Add(" * * * StopParsing * * * ");
			ParseTimer.Stop();
			ParseTimer.Enabled = false;
			ClearDataAll();
		}
		/// <summary>
		/// Отправка данных в канал udp
		/// </summary>
		/// <param name="con"></param>
		/// <param name="data"></param>
		/// <param name="coment"></param>
		/// <returns></returns>
		private static bool Send(UDPconnection con, byte[] data, string coment)
		{
			// Replaces the queue before sending, so replies to earlier requests are dropped and a
			// waiter sees only what comes after this send. A socket exception is logged and
			// returns false; any other outcome returns true.
			UDPLog.Add($"T=" + T.Delta() + $" Send {coment} {con.LocalEp} -> {con.RemoteEp} [{data.Length}] " + Functions.BytesToHex(data));
			lock (con.Data)
			{
				con.Data = new List<byte[]>();
			}
			try
			{
				// Always sent to the search address (AppConfig, the broadcast address by default) on
				// the device's remote port. Devices are therefore told apart by the MAC inside the
				// payload, not by the destination address.
				con.sender.Send(data, data.Length, new IPEndPoint(SearchAddress, con.remotePort));
				// MultiSend_Wait logs the elapsed value of SendTime when no answer arrives.
				SendTime.Start();
				UDPLog.Add($"Ok");
			}
			catch (Exception ex)
			{
				UDPLog.Add($"Send error " + ex.Message);
				return false;
			}

			return true;
		}
		/// <summary>
		/// Drains the queue of every search socket. Each step takes the list lock only to fetch the
		/// next connection by index, so the list can change between steps. Any 36-byte packet is a
		/// search reply; other sizes are removed and ignored.
		/// </summary>
		public static void MultiParseSearch()
		{

			UDPconnection con = null;
			int conNum = 0;
			while (true)
			{
				lock (UDPconnections)
				{
					if (UDPconnections.Count > conNum)
					{
						con = UDPconnections[conNum];
						conNum++;
					}
					else
					{
						break;
					}
				}

				if (con != null)
				{
					while (con.Data.Count > 0)
					{

						UDPLog.Add($"T=" + T.Delta() + " MultiParseSearch received data");

						byte[] data = con.Data[0];
						lock (con.Data) { con.Data.RemoveAt(0); }
						// Example layout used below: bytes 5 to 8 are the IP, 9 to 14 the MAC, and
						// 19 to 34 the name.
						if (data != null && data.Length == (int)SendAnswer.SendSearch)
						{
							byte[] ba_mac = Functions.Cut(data, 9, 6);
							string macStr = Functions.BytesToMac(ba_mac);
							if (DeviceList.ContainsKey(macStr))
							{
								UDPLog.Add("Device alredy in list  mac=" + Functions.BytesToHex(ba_mac));
							}
							else
							{
								Device udev = new Device();
								udev.Ip = Functions.Cut(data, 5, 4);
								udev.Mac = Functions.Cut(data, 9, 6);
								udev.etherNameBin = Functions.Cut(data, 19, 16);
								for (int i = 0; i < udev.etherNameBin.Length; i++)
								{
									// Zero bytes become spaces (32), so Trim can strip the padding
									// from the name.
									if (udev.etherNameBin[i] == 00) udev.etherNameBin[i] = 32;
								}
								// The EtherName setter also rebuilds etherNameBin at 14 bytes,
								// replacing the 16-byte copy cut above.
								udev.EtherName = Encoding.UTF8.GetString(udev.etherNameBin).Trim();
								udev.Mask = new byte[4];
								udev.GW = new byte[4];
								udev.id = udev.ToString();
								// Each found device gets its own socket on the same local address
								// and protocol port, so later commands do not share the search
								// socket.
								udev.connection = UDPlocal(con.LocalEp.Address, con.remotePort);
								try
								{
									// Only names "MAG-DC" and "MAG-TDC", matched without regard to
									// case, enter DeviceList; a duplicate key raises an exception
									// that lands in the catch below.
									if (udev.EtherName.ToUpper() == "MAG-DC" || udev.EtherName.ToUpper() == "MAG-TDC")
									{
										lock (DeviceList) { DeviceList.Add(udev.MacStr, udev); }
									}
									UDPLog.Add($"T=" + T.Delta() + $" Found device  ms on port {con.remotePort} mac={udev.MacStr} ip={Functions.BytesToIP(udev.Ip)}");

									// Raised for every new MAC, whether or not the device entered
									// DeviceList.
									NewDeviceEvent?.Invoke(udev);
								}
								catch
								{
									UDPLog.Add("ParseSearch ERROR! " + Functions.BytesToHex(data));
								}
							}
						}
					}
				}
			}

		}

		#endregion
		#endregion


		/// <summary>
		/// Sends through Send without waiting for any reply.
		/// </summary>
		private static bool SendNoWait(UDPconnection con, byte[] data)
		{
			UDPLog.Add($"UDP SendNoWait");
			return Send(con, data, "SendNoWait");
		}
		private enum SendMode { Search, Read, WriteBasic, WritePort, WriteCloud, Reset, Storage }
		/// <summary>
		/// Expected reply lengths for each request. The write, reset and storage replies are all 4
		/// bytes, so they share the value 4.
		/// </summary>
		private enum SendAnswer { SendSearch = 36, SendRead_1500 = 130, SendRead_1901 = 256, SendWrite = 4, SendReset = 4, SendStorage = 4 }

		/// <summary>
		/// Sends and then polls the queue every 1 ms until the shared timeout expires. A reply that
		/// matches is left queued, so ReadDevice, MultiParceRead and Answer can read it afterwards.
		/// A 4-byte status reply ends the wait either way. Packets of any other size are removed,
		/// and polling continues.
		/// </summary>
		private static bool MultiSend_Wait(UDPconnection con, byte[] data, SendMode mode)
		{
			UDPLog.Add($"UDP MultiSend:{mode}");
			const int UDPreadtimeout = 1000;
			int counter = 1;
			Send(con, data, mode.ToString());
			// Writes the class-wide timeout field: 100 ms while Blink runs and 1000 ms otherwise.
			timeout = UDPnet.Blink.Enable ? 100 : UDPreadtimeout;
			//ждем данных
			Time time = new Time();
			time.Start();
			while (time.Delta() < timeout)
			{
				Thread.Sleep(1);
				lock (con.Data)
				{
					if (con.Data.Count > 0)
					{
						if (mode == SendMode.Search && con.Data[0].Length == (int)SendAnswer.SendSearch) return true;
						if (mode == SendMode.Read && con.Data[0].Length == (int)SendAnswer.SendRead_1500) return true;
						if (mode == SendMode.Read && con.Data[0].Length == (int)SendAnswer.SendRead_1901) return true;
						if (mode == SendMode.WriteBasic && con.Data[0].Length == (int)SendAnswer.SendWrite) return true;
						if (mode == SendMode.Reset && con.Data[0].Length == (int)SendAnswer.SendReset) return true;
						if (mode == SendMode.Storage && con.Data[0].Length == (int)SendAnswer.SendStorage) return true;
						//МАГны просто отвечают длиной четыре и последним байтом статус, если нет другой информации.

						if (con.Data[0].Length == 4)
						{
							// For any 4-byte reply, the last byte decides the result: only the Ok
							// status returns true, and every other status returns false after the
							// logging below.
							if (con.Data[0][3] == 0x4b) return true;//OkСтатус 
							if (con.Data[0][3] == 0x45) { UDPLog.Add($"Answer: error {mode} [{con.Data[0].Length}] " + Functions.BytesToHex(con.Data[0])); } //ErrorСтатус
							if (con.Data[0][3] == 0x50) { UDPLog.Show($"Device {con.RemoteEp.Address} Answer: login/pass error {mode} [{con.Data[0].Length}] " + Functions.BytesToHex(con.Data[0])); } //ErrorСтатус

							return false;
						}
						// Reached for a packet whose size fits no case above; that packet is
						// dropped so the next queued one can be checked.
						Log("con.Data.Count=" + con.Data.Count);
						lock (con.Data)
						{
							con.Data.RemoveAt(0);
						}
					}
				}
				counter++;
			}
			UDPLog.Add($"{mode} no answer after {(counter)} cycles {SendTime.Delta()} Data:{con.Data.Count}");
			return false;
		}
		/// <summary>
		/// Binds the spare _udp client on the first free port at or above the given one, going up
		/// one port per failed bind.
		/// </summary>
		private static void GetFreePortUDPsocket(int port)
		{
			bool flag;
			do
			{
				try
				{
					flag = false;
					_udp = new UdpClient(port);

				}
				catch
				{
					port++;
					flag = true;
				}
			} while (flag);
		}
		/// <summary>
		/// Existing Device objects and their sockets are left as they are; only the dictionary is
		/// replaced.
		/// </summary>
		public static void ClearDevices()
		{
			lock (DeviceList)
			{
				DeviceList = new Dictionary<string, Device>();
			}
		}
		public static void ClearData(Device udev)
		{
			lock (udev.connection.Data) { udev.connection.Data = new List<byte[]>(); }
		}
		/// <summary>
		/// Holds the DeviceList lock while replacing each device's queue.
		/// </summary>
		private static void ClearDataAll()
		{
			lock (DeviceList)
			{
				foreach (Device dev in DeviceList.Values)
				{
					lock (dev.connection.Data)
					{
						dev.connection.Data = new List<byte[]>();
					}
				}
			}
		}
		public static void SetShow(Dshow showmetod)
		{
			_show = showmetod;
		}
		public static void ShowDevices()
		{
			_show();
		}
		/// <summary>
		/// Sends an empty payload through the device socket after installing ParceDeviceName as the
		/// handler in DeviceDataReceived.
		/// </summary>
		public static void ReadDeviceName(Device udev)
		{
			DeviceDataReceived = ParceDeviceName;
			SendNoWait(udev.connection, new byte[] { });
		}

		/// <summary>
		/// Takes the name from the cloud pack that is already stored and refreshes the display.
		/// </summary>
		private static void ParceDeviceName(Device udev)
		{
			udev.RoomName = udev.connection.CloudPack.DeviceId.Trim();
			ShowDevices();
		}
		#region Read Save Reset
		//Read после поиска у каждого найденного устройства (вкладка Сетевые устройства, строка устройства).
		//Save при применении изменений (вкладка Параметры, кнопка применить)
		//Reset при применении изменений, если изменился тип девайса, его ip маска или шлюз 
		public static bool ReadDevice(Device udev)
		{
			// The flags of an earlier read are cleared, so only the replies to this read count.
			udev.connection.BasicPackOk = false;
			udev.connection.CloudPackOk = false;
			// Returns after the first read reply or the timeout, and leaves the reply queued for
			// MultiParceRead below.
			SendRead(udev);
			Time timeout = new Time();
			timeout.Start();
			int timelimit = 1000;
			bool res = false;
			// Processes one queued packet per 1 ms pass for up to 1000 units on the Time clock. It
			// succeeds only when both the basic pack and the cloud pack have arrived.
			while (timeout.Delta() < timelimit)
			{
				MultiParceRead(udev);

				if (udev.connection.BasicPackOk && udev.connection.CloudPackOk)
				{
					res = true;
					break;
				}
				Thread.Sleep(1);
			}
			if (!res) return false;
			// Set only after a complete read, so Answer refers to this device.
			udevice = udev;
			udev.Mask = udev.connection.BasicPack.SubnetMask;
			udev.GW = udev.connection.BasicPack.GatewayIP;
			udev.dns = udev.connection.BasicPack.DNSGatewayIP;
			udev.workMode = (WorkMode) udev.connection.Port1Pack.WorkMode;

			udev.RoomName = udev.connection.CloudPack.DeviceId.Trim();
			// Example: a device id of "Hall 1" followed by 0x00 and 0xff padding becomes "Hall1",
			// because padding turns into spaces and then every space is removed.
			udev.RoomName = udev.RoomName.Replace((char)0xff, ' ');
			udev.RoomName = udev.RoomName.Replace((char)0x00, ' ');
			udev.RoomName = udev.RoomName.Replace(" ", "");
			return true;
		}
		public static bool SaveDevice(Device udev)
		{
			UDPLog.Add($"SaveDevice");
			// Returns false at once when none of the four change flags is set; nothing is sent.
			if (!udev.isNewRoomName && !udev.isNewIp && !udev.isNewMask && !udev.isNewGW) return false;
			udevice = udev;

			// A fresh read fills BasicPack and CloudPack with the device's current contents, so
			// only the changed fields below differ from what the device has.
			if (!ReadDevice(udev)) return false;

			if (udev.isNewRoomName)
			{
				UDPLog.Add($"BasicPack NewName {udev.NewRoomName}");
				udev.connection.CloudPack.DeviceId = udev.NewRoomName;

				//Set Cloud data
				bool CloudResult = false;
				// The cloud write header depends on the connection type. The login and password
				// are fixed strings, each cut to 6 bytes by WriteBin.
				switch (udev.connection.EtherType)
				{
					case EtherTypes.S2: CloudResult = MultiSend_Wait(udev.connection, WriteBin(HeadWriteCloudDataS2, udev.Mac, "admin", "pass", udev.connection.CloudPack.Data), SendMode.WriteCloud); break;
					case EtherTypes.E2: CloudResult = MultiSend_Wait(udev.connection, WriteBin(HeadWriteCloudDataED2, udev.Mac, "admin", "pass", udev.connection.CloudPack.Data), SendMode.WriteCloud); break;
				}
				// A failed cloud write keeps the old RoomName but does not stop the save;
				// isNewRoomName is still cleared at the end.
				if (CloudResult)
				{
					udev.RoomName = udev.NewRoomName;
				}
			}

			if (udev.isNewIp)
			{
				UDPLog.Add($"BasicPack NewIp {Functions.BytesToIP(udev.NewIp)}");
				udev.connection.BasicPack.StaticIP = udev.NewIp;
			}
			if (udev.isNewMask)
			{
				UDPLog.Add($"BasicPack NewMask {Functions.BytesToIP(udev.NewMask)}");
				udev.connection.BasicPack.SubnetMask = udev.NewMask;
			}
			if (udev.isNewGW)
			{
				UDPLog.Add($"BasicPack NewGW {Functions.BytesToIP(udev.NewGW)}");
				udev.connection.BasicPack.GatewayIP = udev.NewGW;
			}
			//send new parameters
			if (!MultiSend_Wait(udev.connection, MultiWriteBin(udev, udev.connection.BasicPack.Data, SendMode.WriteBasic), SendMode.WriteBasic))
			{
				// Reached when the WriteBasic frame gets no Ok reply; the address and name flags
				// stay set, so a later save retries them.
				UDPLog.Add($"Save error dev={udev.MacStr}");
				return false;
			}

			//storage
			if (udev.connection.remotePort == 1901 && !MultiSend_Wait(udev.connection, MultiWriteBin(udev, new byte[0], SendMode.Storage), SendMode.Storage))
			{
				// Only 1901 connections get the Storage command after the basic write; on 1500
				// this step is skipped.
				UDPLog.Add($"SaveStorage error dev={udev.MacStr}");
				return false;
			}

			//send reset
			//if Mask,ip,gw changed
			if ((udev.isNewIp || udev.isNewMask || udev.isNewGW))
			{
				// A reset follows only when an address field changed. The 2500 ms sleep gives the
				// module time to restart before the flags are cleared; the reset's own reply is
				// not checked.
				UDPLog.Add($"SendReset {udev.MacStr}");
				SendReset(udev);
				Thread.Sleep(2500);
				udev.isNewIp = false;
				udev.isNewMask = false;
				udev.isNewGW = false;

			}
			udev.isNewRoomName = false;
			return true;
		}

		/// <summary>
		/// Shared by every MultiSend_Wait call, which overwrites it before waiting; the 3000 value
		/// applies only until the first such call.
		/// </summary>
		private static int timeout = 3000;
		/// <summary>
		/// Builds a command frame as header, MAC, login block, password block, payload and
		/// checksum. The login and password blocks are fixed 6-byte arrays. Byte 1 of the header is
		/// replaced with the body length plus one. WritePort uses the WriteBasic header here.
		/// </summary>
		private static byte[] MultiWriteBin(Device udev, byte[] data, SendMode mode)
		{
			byte[] HeadCommand = new byte[3];
			switch (mode)
			{
				case SendMode.Read: HeadCommand = HeadReadData; break;
				case SendMode.Reset: HeadCommand = HeadResetData; break;
				case SendMode.Search: HeadCommand = SearchData; break;
				case SendMode.WriteBasic: HeadCommand = HeadWriteBasicData; break;
				case SendMode.WritePort: HeadCommand = HeadWriteBasicData; break;
				case SendMode.Storage: HeadCommand = HeadStorageData; break;
			}

			byte[] login = new byte[] { 0x61, 0x64, 0x6d, 0x69, 0x6e, 0x00 };
			byte[] password = new byte[] { 0x70, 0x61, 0x73, 0x73, 0x00, 0x00 };

			Byte[] senddata = Functions.Concatenate(new List<byte[]>()
				{
				udev.Mac,
				login,
				password,
				data
				});
			// Example: a Read has a 6-byte MAC, 6 + 6 bytes of credentials and no payload, so the
			// body is 18 bytes and byte 1 becomes 19.
			HeadCommand[1] = (byte)(senddata.Length + 1);
			senddata = Functions.BytesAdd(HeadCommand, senddata);
			// The checksum covers the whole frame except its first byte, so it includes the header
			// just patched.
			senddata = Functions.BytesAdd(senddata, CheckSum(senddata, CSMethod.Write));
			return senddata;
		}
		/// <summary>
		/// Builds a frame around a caller-chosen header and keeps that header's byte 1 as given.
		/// Login and password are cut to at most 6 characters and written into 6-byte buffers. A
		/// checksum over everything but byte 0 is appended.
		/// </summary>
		static byte[] WriteBin(byte[] header, byte[] mac, string login, string pass, byte[] pack)
		{
			//Set parameters and save
			login = login.Substring(0, Math.Min(login.Length, 6));
			pass = pass.Substring(0, Math.Min(pass.Length, 6));
			byte[] loginBin = new byte[6];
			byte[] passBin = new byte[6];
			Byte[] senddata = Functions.Concatenate(new List<byte[]>()
				{
				header,
				mac,
				Functions.Update (loginBin,Encoding.UTF8.GetBytes (login)),
				Functions.Update (passBin,Encoding.UTF8.GetBytes (pass)),
				pack
				});
			return Functions.BytesAdd(senddata, CheckSum(senddata, CSMethod.Write));
		}

		/// <summary>
		/// Same sum as CheckSum but returned as a single byte. Byte arithmetic wraps modulo 256, so
		/// the result is always 0 to 255.
		/// </summary>
		public static byte CheckSumByte(byte[] data, CSMethod method)
		{
			byte summ = 0;
			for (int i = 1; i < data.Length; i++)
			{
				switch (method)
				{
					case CSMethod.Read: summ -= data[i]; break;
					case CSMethod.Write: summ += data[i]; break;
				}
			}
			return summ;


		}
		/// <summary>
		/// Example: for { 0xff, 0x01, 0x02 } the first byte is skipped; Write gives 0x01 + 0x02 =
		/// 0x03, and Read gives 0 - 3 = 0xFD after wrapping.
		/// </summary>
		public static byte[] CheckSum(byte[] data, CSMethod method)
		{
			byte[] res = new byte[1];
			byte summ = 0;
			for (int i = 1; i < data.Length; i++)
			{
				switch (method)
				{
					case CSMethod.Read: summ -= data[i]; break;
					case CSMethod.Write: summ += data[i]; break;
				}
			}
			res[0] = summ;
			return res;


		}
		/// <summary>
		/// The result of the wait is dropped; callers find out whether the read worked through the
		/// pack flags.
		/// </summary>
		public static void SendRead(Device udev)
		{
			MultiSend_Wait(udev.connection, MultiWriteBin(udev, new byte[] { }, SendMode.Read), SendMode.Read);
		}
		/// <summary>
		/// Sends the reset and waits for its 4-byte reply, which stays queued for Answer.
		/// </summary>
		public static void SendReset(Device udev)
		{
			MultiSend_Wait(udev.connection, WriteBin(HeadResetData, udev.Mac, "admin", "pass", new byte[] { }), SendMode.Reset);
		}

		#endregion
		#region Answer
		static byte[] AnswerResetData { get { return new byte[] { 0xff, 0x01, 0x02, 0x4b }; } }
		static byte[] AnswerLoginError { get { return new byte[] { 0xff, 0x01, 0x03, 0x50 }; } }
		private static byte[] AnswerBasicData { get { return new byte[] { 0xff, 0x01, 0x05, 0x4b }; } }
		private static byte[] AnswerPortData { get { return new byte[] { 0xff, 0x01, 0x06, 0x4b }; } }

		private enum Request { Reset, Basic, Port, LoginError }
		/// <summary>
		/// Checks the first queued packet of udevice against the expected reply: 0 when the queue
		/// is empty, 1 on an exact match, 2 for any other packet. It relies on MultiSend_Wait
		/// leaving the reply in the queue.
		/// </summary>
		static int Answer(Request req)
		{
			if (udevice.connection.Data.Count == 0) return 0;
			switch (req)
			{
				case Request.Reset: if (Functions.EqualBytes(udevice.connection.Data[0], AnswerResetData)) { return 1; } break;
				case Request.Basic: if (Functions.EqualBytes(udevice.connection.Data[0], AnswerBasicData)) { return 1; } break;
				case Request.Port: if (Functions.EqualBytes(udevice.connection.Data[0], AnswerPortData)) { return 1; } break;
				case Request.LoginError: if (Functions.EqualBytes(udevice.connection.Data[0], AnswerLoginError)) { return 1; } break;
			}
			return 2;
		}
		/// <summary>
		/// Only UDP_Server and TCP_Server are handled; any other mode returns true with nothing
		/// sent. Each branch reads the device, returns at once if the port is already in that mode,
		/// writes Port1Pack with the new mode, checks the reply, resets the module and sleeps 2100
		/// ms.
		/// </summary>
		public static bool SetServerMode(Device udev, WorkMode mode)
		{
			UDPLog.Add($"SetWorkMode {mode}");
			udevice = udev;
			int delay = 2100;
			switch (mode)
			{
				case WorkMode.UDP_Server:
					if (!ReadDevice(udev))
					{
						UDPLog.Add($"SetServerMode: ReadDevice Error");
						return false;
					}
					UDPLog.Add($"SetServerMode: port WorkMode: {(WorkMode)udev.connection.Port1Pack.WorkMode}");
					// A device already in the requested mode is left untouched, so Blink's
					// repeated phase 1 costs only a read.
					if (udev.connection.Port1Pack.WorkMode == (int)WorkMode.UDP_Server) { return true; }
					udev.connection.Port1Pack.WorkMode = (int)WorkMode.UDP_Server;
					MultiSend_Wait(udev.connection, WriteBin(HeadWritePortData, udev.Mac, "admin", "pass", udev.connection.Port1Pack.Data), SendMode.WritePort);
					//проверяем - может науйдена та же ошибка 
					if (Answer(Request.Port) == 2)
					{
						// Result 2 means a packet other than the port-write Ok reply sits at the
						// head of the queue; 0 means nothing arrived.
						UDPLog.Add("ERROR 009. Port setings write error.");
						return false;
					}
					if (Answer(Request.Port) == 0)
					{
						UDPLog.Add("ERROR 013. Port setings no answer. tp UDP");
						return false;
					}
					UDPLog.Add($"SendReset after switch  WorkMode to UDP_Server");
					SendReset(udev);
					// SendReset replaced the queue when it sent, so Answer now sees only the reset
					// reply.
					if (Answer(Request.Reset) == 2)
					{
						return false;
					}
					if (Answer(Request.Reset) == 0)
					{
						return false;
					}
					Thread.Sleep(delay);
					break;

				case WorkMode.TCP_Server:
					if (!ReadDevice(udev)) return false;
					UDPLog.Add($"SetServerMode: port WorkMode: {(WorkMode)udev.connection.Port1Pack.WorkMode}");
					if (udev.connection.Port1Pack.WorkMode == (int)WorkMode.TCP_Server) { return true; }
					udev.connection.Port1Pack.WorkMode = (int)WorkMode.TCP_Server;
					MultiSend_Wait(udev.connection, WriteBin(HeadWritePortData, udev.Mac, "admin", "pass", udev.connection.Port1Pack.Data), SendMode.WritePort);
					//проверяем - может науйдена та же ошибка 
					if (Answer(Request.Port) == 2)
					{
						UDPLog.Add("ERROR 009. Port setings write error.");
						return false;
					}
					if (Answer(Request.Port) == 0)
					{
						UDPLog.Add("ERROR 013. Port setings no answer. to TCP");
						return false;
					}
					UDPLog.Add($"SendReset(SetWorkMode(TCP_Server))");
					SendReset(udev);
					//ожидаем ответа 
					if (Answer(Request.Reset) == 2)
					{
						UDPLog.Show("ERROR 010. Reset error.");
						return false;
					}
					if (Answer(Request.Reset) == 0)
					{
						UDPLog.Show("ERROR 014. Reset no answer.");
						return false;
					}
					Thread.Sleep(delay);
					break;
			}
			return true;
		}
		#endregion
		#region Blink
		/// <summary>
		/// Replaces the queue and sends the blink string twice, to BlinkPort and to the
		/// connection's protocol port, both at SearchAddress. The first send error returns false.
		/// </summary>
		private static bool MultiSendBlink(UDPconnection con)
		{
			UDPLog.Add("MultiSendBlink ");
			lock (con.Data)
			{
				con.Data = new List<byte[]>();
			}
			byte[] data = Encoding.UTF8.GetBytes(BlinkString);
			try
			{
				// The blink string goes out to the search address twice: once to the blink port and once to
				// the device's own protocol port.
				con.sender.Send(data, data.Length, new IPEndPoint(SearchAddress, BlinkPort));
				con.sender.Send(data, data.Length, new IPEndPoint(SearchAddress, con.remotePort));
			}
			catch
			{
				UDPLog.Add($"Send error port={con.remotePort} data=" + Functions.BytesToHex(data));
				return false;
			}
			return true;
		}
		/// <summary>
		/// мигание по узом порту и обратно по udp
		/// </summary>
		public static class Blink
		{
			/// <summary>
			/// State of the single blink session; Enable also shortens MultiSend_Wait's timeout to
			/// 100 ms while the thread runs.
			/// </summary>
			private static Device udevice;
			private static Int32 Phase;
			private static bool Reseting;
			private static Thread BlinkThread;

			private static int Pause = 100;
			private static bool Work;
			public static bool Enable;
			/// <summary>
			/// Ignored while a session is working or its thread still runs. Otherwise it stores the
			/// device and starts the thread in phase 1.
			/// </summary>
			public static void Start(Device udev)
			{
				if (Work || Enable) return;
				Work = true;
				udevice = udev;
				Phase = 1;
				BlinkThread = new Thread(BlinkExecute);
				BlinkThread.Name = "Blink";
				BlinkThread.Start();
			}
			/// <summary>
			/// Only clears Work; the thread then takes phase 0, which returns the device to
			/// TCP_Server and ends the loop.
			/// </summary>
			public static void Stop()
			{
				Work = false;
			}
			/// <summary>
			/// Phase machine: phase 1 makes sure the module is in UDP_Server mode, and phase 2
			/// sends the blink string; the two alternate while Work is set. Once Work is cleared,
			/// the next transition goes to phase 0, which switches to TCP_Server, pauses and clears
			/// Enable to leave the loop.
			/// </summary>
			static void BlinkExecute()
			{
				Enable = true;
				while (Enable)
				{
					switch (Phase)
					{
						case 0:
							if (!UDPnet.SetServerMode(udevice, WorkMode.TCP_Server)) { UDPLog.Add("Error switch to TCP mode"); }
							Thread.Sleep(Pause);
							Enable = false;
							break;
						case 1:
							if (!UDPnet.SetServerMode(udevice, WorkMode.UDP_Server)) { UDPLog.Add("Error switch to UDP mode"); }
							Reseting = true;
							if (Work) Phase++; else Phase = 0;
							break;
						case 2:
							UDPnet.MultiSendBlink(udevice.connection);
							if (Work) Phase = 1; else Phase = 0;
							break;
						case 3:
							if (!UDPnet.SetServerMode(udevice, WorkMode.TCP_Server)) { UDPLog.Add("Error switch to TCP mode"); }
							Reseting = true;
							if (Work) Phase = 1; else Phase = 0;
							break;
					}

					//если были перестаовки то мигнул и задержка
					if (Reseting)
					{
						Reseting = false;
						Thread.Sleep(Pause);
					}
				}
			}
		}
		#endregion
		#region Wait
		/// <summary>
		/// Polls up to 3000 times with a 1 ms sleep each time. Any queued packet ends the wait, and
		/// the packet is not removed.
		/// </summary>
		public static bool WaitData(Device udev)
		{
			for (int ms = 0; ms < 3000; ms++)
			{
				lock (udev.connection.Data)
				{
					if (udev.connection.Data.Count > 0)
					{
						// Only a packet longer than 20 bytes with 0x46 at index 18 counts as a
						// failure; every other packet counts as success.
						if (udev.connection.Data[0].Count() > 20 && udev.connection.Data[0][18] == 0x46)
						{
							UDPLog.Add("WaitData (Answer-Fail)");
							return false;
						}
						UDPLog.Add("WaitData Ok(" + ms + " ms)");
						return true;
					}
				}
				Thread.Sleep(1);
			}
			UDPLog.Add("WaitData timeout");
			return false;
		}
		/// <summary>
		/// Polls for up to 2000 passes and removes each packet it inspects. On port 1500 it needs
		/// both the 130-byte basic reply and the 50-byte cloud packet. On port 1901 the 256-byte
		/// basic reply alone returns true. The pass-error packet returns false without being
		/// removed.
		/// </summary>
		public static bool WaitRead(Device udev)
		{
			bool basicOk = false;
			bool cloudOk = false;
			for (int ms = 0; ms < 2000; ms++)
			{
				lock (udev.connection.Data)
				{
					if (udev.connection.Data.Count() > 0)
					{
						if (Functions.EqualBytes(udev.connection.Data[0], PassErrorData))
						{
							UDPLog.Show("Login/Pass Error");
							UDPLog.Add("WaitData PassError");
							return false;
						}
						// For a remote port other than 1500 or 1901 the packet is not removed, so
						// the loop runs until it times out.
						switch (udev.connection.remotePort)
						{
							case 1500:
								if (udev.connection.Data[0].Length == (int)SendAnswer.SendRead_1500)
								{
									udev.connection.BasicPack.Data = Functions.Cut(udev.connection.Data[0], 0, 67);
									udev.connection.Port1Pack.Data = Functions.Cut(udev.connection.Data[0], 67, 63);
									UDPLog.Add("WaitData Ok <" + ms + ">");
									basicOk = true;
								}
								if (udev.connection.Data[0].Length == 50)
								{
									udev.connection.CloudPack.Data = udev.connection.Data[0];
									cloudOk = true;
								}
								udev.connection.Data.RemoveAt(0);
								break;
							case 1901:
								if (udev.connection.Data[0].Length == (int)SendAnswer.SendRead_1901)
								{
									udev.connection.BasicPack.Data = Functions.Cut(udev.connection.Data[0], 0, 67);
									udev.connection.Port1Pack.Data = Functions.Cut(udev.connection.Data[0], 67, 63);
									UDPLog.Add("WaitData Ok <" + ms + ">");
									return true;
								}
								if (udev.connection.Data[0].Length == 150)
								{
									udev.connection.CloudPack.Data = Functions.Cut(udev.connection.Data[0], 0, 150);
									cloudOk = true;
								}
								udev.connection.Data.RemoveAt(0);
								break;
						}
					}
				}
				Thread.Sleep(1);
				if (basicOk && cloudOk) return true;
			}
			UDPLog.Add("WaitData timeout");
			return false;
		}
		/// <summary>
		/// Processes at most one queued packet per call and sets the Ok flags that ReadDevice
		/// polls. A read reply is split into the basic pack (bytes 0 to 66) and Port1Pack (bytes 67
		/// to 129); any further bytes of a 256-byte reply are ignored.
		/// </summary>
		private static void MultiParceRead(Device udev)
		{
			lock (udev.connection.Data)
			{
				if (udev.connection.Data.Count() == 0) return;
				// The pass-error packet is reported and left at the head of the queue, so every
				// later call in ReadDevice's loop finds it again.
				if (Functions.EqualBytes(udev.connection.Data[0], PassErrorData))
				{
					UDPLog.Show("Login/Pass Error");
					UDPLog.Add("WaitData PassError");
					return;
				}
				switch (udev.connection.remotePort)
				{
					case 1500:
						if (udev.connection.Data[0].Length == (int)SendAnswer.SendRead_1500)
						{
							udev.connection.BasicPack.Data = Functions.Cut(udev.connection.Data[0], 0, 67);
							udev.connection.BasicPackOk = true;
							udev.connection.Port1Pack.Data = Functions.Cut(udev.connection.Data[0], 67, 63);
							udev.connection.Port1PackOk = true;
							UDPLog.Add("Received BasicPack");
						}
						if (udev.connection.Data[0].Length == 50)
						{
							udev.connection.CloudPack.Data = udev.connection.Data[0];
							udev.connection.CloudPackOk = true;
						}
						break;
					case 1901:
						if (udev.connection.Data[0].Length == (int)SendAnswer.SendRead_1901)
						{
							udev.connection.BasicPack.Data = Functions.Cut(udev.connection.Data[0], 0, 67);
							udev.connection.BasicPackOk = true;
							udev.connection.Port1Pack.Data = Functions.Cut(udev.connection.Data[0], 67, 63);
							udev.connection.Port1PackOk = true;
						}
						if (udev.connection.Data[0].Length == 150)
						{
							udev.connection.CloudPack.Data = Functions.Cut(udev.connection.Data[0], 0, 150);
							udev.connection.CloudPackOk = true;
						}
						break;
				}
				// Every packet that reaches this point is removed, including packets of sizes that
				// match no case.
				udev.connection.Data.RemoveAt(0);
			}
		}
		#endregion
		#region Lookup
		/// <summary>
		/// Linear check against UDPports.
		/// </summary>
		public static bool IsUdpPort(int port)
		{
			foreach (int udpPort in UDPports)
			{
				if (udpPort == port) return true;
			}
			return false;
		}
		/// <summary>
		/// The key must be in the MacStr format, which matches the format DeviceList uses for its
		/// keys.
		/// </summary>
		public static Device GetDeviceByMac(string mac)
		{
			if (DeviceList.ContainsKey(mac)) return DeviceList[mac];
			return null;
		}
		/// <summary>
		/// Compares the string given with BytesToIP of each device's IP bytes and returns the first
		/// match, or null.
		/// </summary>
		public static Device GetUdpDeviceByIp(string ip)
		{
			foreach (KeyValuePair<string, Device> pair in DeviceList)
			{
				if (Functions.BytesToIP(pair.Value.Ip) == ip) return pair.Value;
			}
			return null;
		}
		#endregion
		#region DataParcing
		/// <summary>
		/// Identity is derived from the MAC alone: GetHashCode, Equals and CompareTo all use the
		/// value computed from Mac, so Mac must be set before any of them is called.
		/// </summary>
		public class Device : IEquatable<Device>, IComparable<Device>
		{

			public string id;
			private byte[] mac;
			public byte[] Mac { get { return mac; } set { mac = value; } }
			public string MacStr { get { return Functions.BytesToMac(mac); } }
			public byte[] Ip;
			public byte[] Mask;
			public byte[] GW;
			public byte[] dns;
			public byte[] dns2;
			public byte[] etherNameBin;
			public string RoomName = "";
			private string etherName = "";
			public string EtherName
			{
				get { return etherName; }
				set
				{
					etherName = value;
					// The binary copy is rebuilt at 14 bytes each time the name is set.
					etherNameBin = Functions.Update(new byte[14], Encoding.UTF8.GetBytes(etherName));
				}
			}
			/// <summary>
			/// Each byte becomes two upper-case hex digits with no separator. "A" becomes "0A"
			/// through the padding, and "1F" stays "1F", so MAC 00-1B-... gives "001B...".
			/// </summary>
			public override string ToString()
			{
				string r = "";
				for (int i = 0; i < Mac.Length; i++)
				{
					string x = Convert.ToString(Mac[i], 16).ToUpper();
					x = ("0" + x).Substring(x.Length - 1);
					r += x;
				}
				return r;
			}


			/// <summary>
			/// Orders devices by hash value; a null argument sorts before this device.
			/// </summary>
			public int CompareTo(Device compareDev)
			{
				if (compareDev == null)
					return 1;
				else
					return this.GetHashCode().CompareTo(compareDev.GetHashCode());
			}
			/// <summary>
			/// Shifts each MAC byte in from the right. With C#'s default unchecked arithmetic, the
			/// first two of six bytes leave the 32-bit int, so the result equals the last four MAC
			/// bytes read big-endian.
			/// </summary>
			public override int GetHashCode()
			{
				int result = 0;
				for (int i = 0; i < Mac.Length; i++)
				{
					result = result * 256;
					result += Mac[i];
				}
				return result;
			}
			public bool Equals(Device other)
			{

				if (other == null) return false;
				return (this.GetHashCode().Equals(other.GetHashCode()));
			}

			/// <summary>
			/// Target values that SaveDevice applies only when the matching isNew flag is set.
			/// </summary>
			public string NewRoomName;
			public byte[] NewIp;
			public byte[] NewGW;
			public byte[] NewMask;

			public bool isNewIp;
			public bool isNewGW;
			public bool isNewMask;
			public bool isNewRoomName;
			public WorkMode workMode;
			public UDPconnection connection;
		}
		/// <summary>
		/// One UDP socket with its reply queue and the latest decoded packs. The receiver thread
		/// appends to Data and other methods replace or consume it, always under a lock on the
		/// current list.
		/// </summary>
		public class UDPconnection
		{
			public EtherTypes EtherType;
			public UdpClient sender;
			public int localPort;
			public IPEndPoint LocalEp;
			public int remotePort;
			public IPEndPoint RemoteEp;

			public List<byte[]> Data;

			public BasicPackClass BasicPack;
			public bool BasicPackOk;

			public PortPackClass Port1Pack;
			public bool Port1PackOk;
			public PortPackClass Port2Pack;
			public bool Port2PackOk;
			public PortPackClass Port3Pack;
			public bool Port3PackOk;

			public CloudPackClass CloudPack;
			public bool CloudPackOk;

			/// <summary>
			/// Port2Pack and Port3Pack stay null; the code in this file reads and writes only
			/// Port1Pack.
			/// </summary>
			public UDPconnection()
			{
				Data = new List<byte[]>();
				BasicPack = new BasicPackClass();
				Port1Pack = new PortPackClass();
				CloudPack = new CloudPackClass();
			}
			/// <summary>
			/// Shares the same UdpClient object, so closing either connection closes the socket for
			/// both; the queue and packs start fresh.
			/// </summary>
			public UDPconnection(UDPconnection con)
			{
				sender = con.sender;
				localPort = con.localPort;
				LocalEp = con.LocalEp;
				remotePort = con.remotePort;
				RemoteEp = con.RemoteEp;
				Data = new List<byte[]>();
				BasicPack = new BasicPackClass();
				Port1Pack = new PortPackClass();
				CloudPack = new CloudPackClass();
			}

		}
		#region Basic
		public class BasicPackClass
		{
			//		   0 1 2 3
			//		   ff 09 05 05 -- длина посылки(9 байт) и сумма байтов от 1 до 8-ой
			//		   00 1b 1b 69 -- контрольный байт и байты(TYPE1_PARAM
			//		 //start(52)
			//		   SEQUENCE_NUM 1 SEQUENCE_NUM - PUB_PARAM 
			//		   1 CRC 1 
			//		   1 Version 1 
			//		   1 Flags 1 
			//		   2 LocationURLPort 2 
			//		   2 HTTPServerPort 2 
			//		   1 UserFlag 1 
			//		   4 StaticIP 4 
			//		   4 GatewayIP 4 
			//		   4 SubnetMask 4 
			//		   14 ModNameArray 14 
			//		   2 Protocol 2 
			//		   6 Username 6 
			//		   6 Password 6 
			//		   1 NetSendTime 1 
			//		   //ConfigParams
			//		   2 ID 2 
			//		   1 IDType 1 
			//		   6 Mac_addrs 6 
			//		   4 DNSGatewayIP 4 
			//		   4 Reserved
			byte[] data = new byte[] { };

			/// <summary>
			/// Each read of Data appends a checksum of the stored bytes, so the frame SaveDevice
			/// sends carries this inner checksum as well as the frame's own.
			/// </summary>
			public byte[] Data { get { return (Functions.BytesAdd(data, UDPnet.CheckSum(data, CSMethod.Write))); } set { data = value; } }
			public byte SequenceNum { get { return data[0]; } set { data[0] = value; } }
			public byte CRC { get { return data[1]; } set { data[1] = value; } }
			public byte Version { get { return data[2]; } set { data[2] = value; } }
			public byte Flags { get { return data[3]; } set { data[3] = value; } }
			public int LocationURLPort { get { return Functions.BytesToInt(Functions.Cut(data, 4, 2), false); } set { data = Functions.Update(data, Functions.IntTo2Bytes(value), 4); } }
			public int HTTPServerPort { get { return Functions.BytesToInt(Functions.Cut(data, 6, 2), false); } set { data = Functions.Update(data, Functions.IntTo2Bytes(value), 6); } }
			public byte UserFlag { get { return data[8]; } set { data[8] = value; } }
			/// <summary>
			/// The address fields are stored in reverse byte order; the getter and setter reverse
			/// the bytes, so callers see and pass the order used by BytesToIP.
			/// </summary>
			public byte[] StaticIP { get { return Functions.BytesReverse(Functions.Cut(data, 9, 4)); } set { data = Functions.Update(data, Functions.BytesReverse(value), 9); } }
			public byte[] GatewayIP { get { return Functions.BytesReverse(Functions.Cut(data, 13, 4)); } set { data = Functions.Update(data, Functions.BytesReverse(value), 13); } }
			public byte[] SubnetMask { get { return Functions.BytesReverse(Functions.Cut(data, 17, 4)); } set { data = Functions.Update(data, Functions.BytesReverse(value), 17); } }
			/// <summary>
			/// The 14 name bytes are zeroed before the copy, so a shorter new name leaves none of
			/// the old name behind.
			/// </summary>
			public byte[] ModNameBin { get { return Functions.Cut(data, 21, 14); } set { for (int i = 21; i < 35; i++) { data[i] = 0; } data = Functions.Update(data, value, 21); } }
			public string ModNameSTR { get { return Encoding.UTF8.GetString(ModNameBin); } set { ModNameBin = Encoding.UTF8.GetBytes(value); } }
			public int Protocol { get { return Functions.BytesToInt(Functions.Cut(data, 35, 2), false); } set { data = Functions.Update(data, Functions.IntTo2Bytes(value), 35); } }
			public string Username { get { return Encoding.UTF8.GetString(Functions.Cut(data, 37, 6)); } set { data = Functions.Update(data, Encoding.UTF8.GetBytes(value), 37); } }
			public byte[] UsernameBin { get { return Functions.Cut(data, 37, 6); } }
			public string Password { get { return Encoding.UTF8.GetString(Functions.Cut(data, 43, 6)); } set { data = Functions.Update(data, Encoding.UTF8.GetBytes(value), 43); } }
			public byte[] PasswordBin { get { return Functions.Cut(data, 43, 6); } }
			public byte NetSendTime { get { return data[49]; } set { data[49] = value; } }
			public int Id { get { return Functions.BytesToInt(Functions.Cut(data, 4, 2), false); } set { data = Functions.Update(data, Functions.IntTo2Bytes(value), 4); } }
			public byte IdType { get { return data[52]; } set { data[52] = value; } }
			public byte[] Mac_addrs { get { return Functions.Cut(data, 53, 6); } set { data = Functions.Update(data, value, 53); } }
			public byte[] DNSGatewayIP { get { return Functions.Cut(data, 59, 4); } set { data = Functions.Update(data, value, 59); } }
			public byte[] Reserved { get { return Functions.Cut(data, 63, 4); } set { data = Functions.Update(data, value, 63); } }
		}
		#endregion
		#region Type1_Param
		/// <summary>
		/// 0 - 49 - Data.Count
		/// 50 - 98 - Port1.Count
		/// 98 - 116 - Port2.Count
		/// 116 - 134 - Port3.Count
		/// </summary>
		#region PortPackClass
		public class PortPackClass
		{
			BaseData baseData;
			public PortPackClass()
			{
				baseData = new BaseData();

			}
			public PortPackClass(byte[] data)
			{
				baseData = new BaseData(data);
			}
			/// <summary>
			/// Assigning Data rebuilds every field object over baseData at fixed offsets covering
			/// bytes 0 to 62, which is 63 bytes and matches the Port1Pack cut. Until Data is first
			/// assigned these fields are null, so the properties below would throw.
			/// </summary>
			public byte[] Data
			{
				get { return baseData.Data; }
				set
				{
					baseData.Data = value;
					baudRate = new IntData(baseData, 0, 4, false);
					dataSize = new ByteData(baseData, 4);
					parity = new ByteData(baseData, 5);
					stopBits = new ByteData(baseData, 6);
					flowControl = new ByteData(baseData, 7);
					telnetTimeout = new IntData(baseData, 8, 4, false);
					telnetLocalPort = new IntData(baseData, 12, 2, false);
					telnetRemotePort = new IntData(baseData, 14, 2, false);
					telnetURL = new StringData(baseData, 16, 30);
					telnetIPAddr = new ByteArrayData(baseData, 46, 4);
					flags = new ByteData(baseData, 50);
					workMode = new IntData(baseData, 51, 1, false);
					hTP_Flags = new ByteData(baseData, 52);
					tc_number = new ByteData(baseData, 53);
					packLen = new IntData(baseData, 54, 2, false);
					packTime = new ByteData(baseData, 56);
					timeCount = new ByteData(baseData, 57);
					reserved = new ByteArrayData(baseData, 58, 5);

				}
			}
			IntData baudRate;
			ByteData dataSize;
			ByteData parity;
			ByteData stopBits;
			ByteData flowControl;
			IntData telnetTimeout;
			IntData telnetLocalPort;
			IntData telnetRemotePort;
			StringData telnetURL;
			ByteArrayData telnetIPAddr;
			ByteData flags;
			IntData workMode;
			ByteData hTP_Flags;
			ByteData tc_number;
			IntData packLen;
			ByteData packTime;
			ByteData timeCount;
			ByteArrayData reserved;

			public int BaudRate { get { return baudRate.Value; } set { baudRate.Value = value; } }
			public byte DataSize { get { return dataSize.Value; } set { dataSize.Value = value; } }
			public byte Parity { get { return parity.Value; } set { parity.Value = value; } }
			public byte StopBits { get { return stopBits.Value; } set { stopBits.Value = value; } }
			public byte FlowControl { get { return flowControl.Value; } set { flowControl.Value = value; } }
			public int TelnetTimeout { get { return telnetTimeout.Value; } set { telnetTimeout.Value = value; } }
			public int TelnetLocalPort { get { return telnetLocalPort.Value; } set { telnetLocalPort.Value = value; } }
			public int TelnetRemotePort { get { return telnetRemotePort.Value; } set { telnetRemotePort.Value = value; } }
			public string TelnetURL { get { return telnetURL.Value; } set { telnetURL.Value = value; } }
			public byte[] TelnetIPAddr { get { return telnetIPAddr.Value; } set { telnetIPAddr.Value = value; } }
			public byte Flags { get { return flags.Value; } set { flags.Value = value; } }
			public int WorkMode { get { return workMode.Value; } set { workMode.Value = value; } }
			public byte HTP_Flags { get { return hTP_Flags.Value; } set { hTP_Flags.Value = value; } }
			public byte Tc_number { get { return tc_number.Value; } set { tc_number.Value = value; } }
			public int PackLen { get { return packLen.Value; } set { packLen.Value = value; } }
			public byte PackTime { get { return packTime.Value; } set { packTime.Value = value; } }
			public byte TimeCount { get { return timeCount.Value; } set { timeCount.Value = value; } }
			public byte[] Reserved { get { return reserved.Value; } set { reserved.Value = value; } }
		}
		#endregion
		#endregion
		#region Cloud_Param
		public class CloudPackClass
		{
			BaseData baseData;
			public CloudPackClass()
			{
				baseData = new BaseData();

			}
			public CloudPackClass(byte[] data)
			{
				baseData = new BaseData(data);
			}
			/// <summary>
			/// Assigning Data rebuilds four text fields covering bytes 0 to 49, which matches the
			/// 50-byte cloud packet. For the 150-byte packet only the first 50 bytes are mapped.
			/// The properties throw until Data has been assigned.
			/// </summary>
			public byte[] Data
			{
				get { return baseData.Data; }
				set
				{
					baseData.Data = value;
					field1 = new StringData(baseData, 0, 2);
					deviceId = new StringData(baseData, 2, 20);
					comCode = new StringData(baseData, 22, 8);
					field4 = new StringData(baseData, 30, 20);

				}
			}
			StringData field1;
			StringData deviceId;
			StringData comCode;
			StringData field4;

			public string Field1 { get { return field1.Value; } set { field1.Value = value; } }
			public string DeviceId { get { return deviceId.Value; } set { deviceId.Value = value; } }
			public string ComCode { get { return comCode.Value; } set { comCode.Value = value; } }
			public string Field4 { get { return field4.Value; } set { field4.Value = value; } }
		}
		#endregion 
		#endregion
	}
}
