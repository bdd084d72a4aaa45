/*
 * Main window logic for finding devices on the network, listing them, editing a chosen device's IP
 * settings and showing the UDP log. SearchDC resets connection state, subscribes ParceHandler to
 * UDPnet.NewDeviceEvent, starts a UDP search and rebuilds the grid from UDPnet.DeviceList through
 * ShowDevices1. SearchDeviceListAdd is the single path by which rows enter dataGridView1, and it
 * keeps SearchDeviceList in step with the grid so a MAC appears once. EditIP takes a MAC key from
 * that list, shows Form2 modally, and after a successful save waits and runs SearchDC again so the
 * grid shows the new settings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using SydaLix;

namespace Cinema
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Raised by EditIP for the whole edit, including the dialog and the wait after saving, and
        /// lowered only after a final 200 ms pause.
        /// </summary>
        private bool EthernetReset = false;

        private Point PointSouce;
        /// <summary>
        /// _Shotcut reads PointTarget as column X and row Y of the mapping grids right after the
        /// drag-drop handlers run, so those handlers must leave it pointing at a valid cell.
        /// </summary>
        private Point PointTarget;
        private Thread TestThread;
        private long testA;
        private bool testRun;
        private UDPnet.Device uDev;
        private const string WampList = "DC600AE DC600A DC1200AE DC1200A DC1208AE DC1208A DC3000AE DC3000A";
        private ContextMenuStrip contextMenu1;
        private bool panel2IsMouseDown;
        private Point mPos;
        private bool panel10IsMouseDown;
        private GroupEditReturnToEnum GroupEditReturnTo;
        private Image GImage;
        private Graphics WizGbuf;
        private bool dataGridWHallUpdateMode;
        private bool panelWSpeakerMouseDown;
        private Drawing.Speaker ActiveSpeaker;

        // формы интерфейса
        private Form2 EditIPForm = new Form2();
        /// <summary>
        /// Created with the form, so the FormClosedEvent subscription made in the constructor lasts
        /// for the form's lifetime and is added once.
        /// </summary>
        private Form3 EditDeviceForm = new Form3();
        private Form4 SelectEQForm = new Form4();
        private Form5 EQchannelGain = new Form5();

        private object valueFromMouseDown;

        public FWUpdateForm UpdateForm = new FWUpdateForm();

        private Color PresetConflictColor = Color.Pink;

        /// <summary>
        /// DG панели "Поиск" список найденных устройств.
        /// </summary>
        private List<UDPnet.Device> SearchDeviceList = new List<UDPnet.Device>();
        /// <summary>
        /// Current time structure
        /// </summary>
        private Time time = new Time();

        private TreeNode AmpSelectedNode;
        private TreeNode FileSelectedNode;

        /// <summary>
        /// AmpConfig from AmpBank
        /// </summary>
        private Configuration AmpConfig = new Configuration();
        /// <summary>
        /// AmpConfig from file
        /// </summary>
        private Configuration FileConfig = new Configuration();

        private int RotNoiseTime = 1000;
        private System.Windows.Forms.Timer ControlUpdateTimer = new System.Windows.Forms.Timer();
        private List<Acustic> AcusticList = new List<Acustic>();
        private List<VirtAmp> VirtAmpList = new List<VirtAmp>();
        private List<VirtAmp> VirtAmpListTemp = new List<VirtAmp>();
        private int Id = -1;
        private List<Drawing.Speaker> SelectedSpeakersNew = new List<Drawing.Speaker>();
        private List<Drawing.Speaker> SelectedSpeakersOld = new List<Drawing.Speaker>();
        private Point SpeakerSelectionBegin = Point.Empty;
        private Rectangle SpeakerSelectionRect = Rectangle.Empty;
        private int border = 2;

        #region Constructor
        /// <summary>
        /// Конструктор
        /// </summary>
        public Form1()
        {
            // Must run first, because the lines below touch dataGridUpdate, which only exists
            // after the designer code has built the controls.
            InitializeComponent();
            EditDeviceForm.FormClosedEvent += new Form3.FormClosedDelegate(UpdateGroupList);
            Transmiter.Start();
            dataGridUpdate.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            // The title date comes from the assembly version: Build is taken as days after the
            // start date, and Revision as two-second steps after that day's midnight. For example,
            // Build 100 gives the day 100 days after the start. Revision 65535 adds 131070 s,
            // about 1.5 days, so Revision can push the shown day forward by one.
            Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            DateTime ver1 = new DateTime(2000, 1, 1); // - стартовая
            ver1 = ver1.AddDays(v.Build);
            DateTime ver2 = ver1.AddSeconds(v.Revision * 2); //   + сборка
            // Only day, month and year reach the title, so the time of day added from Revision is
            // dropped.
            this.Text = "TDC_updater  ( " + ver2.Day + "." + ver2.Month + "." + ver2.Year + " )";
        }
        #endregion

        /// <summary>
        /// Runs the start-up chain with a default device. The order matters: each drag-drop call is
        /// given null sender and args and must set PointTarget before its cell is read. Each grid
        /// is filled and named before it is coloured.
        /// </summary>
        private void _Shotcut()
        {
            FirstStart();// устройство по умолчанию

            dataGridMapCinema_DragDrop(null, null);// певая ячейка - каналы
            DragChannelCinema(dataGridMapCinema[PointTarget.X, PointTarget.Y].Tag as CellTag);

            FillGridCinema();// заполнить таблицу
            // Indexes the first device and its first channel, so FirstStart must have left both
            // collections non-empty or this line throws.
            GetCellNameCinema(TCPnet.DeviceList[0].CL[0]); // заполнить первую ячейку

            ColoriseGridCinema();

            dataGridMapCommon_DragDrop(null, null);
            DragChannelComm(dataGridMapCommon[PointTarget.X, PointTarget.Y].Tag as CellTag);

            ChannelSourceCommon();
            GetCellNameCom(null, 0);

            ColoriseGridCommon();            
          
            ActivateNetwork();
            ConnectToGroup();

            ActivateMaping();
            
            ActivateControl();

            ActivateEqualizer();

            ActivateUpdate();

            ActivateConfig(false);

            ActivateDebug();
        }
        #region Form main

        // закрываем программу
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
                // Runs for every close reason, and e.Cancel is never set, so closing always goes
                // ahead after Interface.Exit.
                Interface.Exit();
        }

        #endregion // Form main

        #region Search, IP, port

        // поиск
        private void buttonSearch_Click(object sender, EventArgs e)
        {
            SearchDC();
        }

        /// <summary>
        /// Поиск устройств в сети.
        /// </summary>
        private void SearchDC()
        {
            Log.Add("- user Search");
            Hint = "Select amplifier and click ''Connect'' button.";
            Net.GetNetworkInterfaceInfo();
            toolStripStatusLabel1.Text = "Not connected !";
            // These three flags are cleared before searching so that nothing from an earlier
            // connection carries over while the user picks a new device.
            Interface.PasportLoaded = false;
            Interface.ChannelSourceSelection = false;
            TCPnet.PCconOn = false;
            UDPnet.SetShow(ShowDevices1);
            // Removing the handler before adding it keeps exactly one subscription however many
            // times SearchDC runs, so each found device is handled once.
            UDPnet.NewDeviceEvent -= ParceHandler;
            UDPnet.NewDeviceEvent += ParceHandler;
            UDPnet.SearchDC();
            // Rebuilds the grid from devices UDPnet already knows, while ParceHandler adds any
            // that answer later.
            ShowDevices1();
            SortOff(dataGridView1);
            ActivateTab(TabState.Search);
        }

        /// <summary>
        /// Обработчик события "NewDeviceEvent". "UDPnet" сообщает нам найденный модуль.
        /// </summary>
        private void ParceHandler(UDPnet.Device udev)
        {
            // Upper-casing and trimming lets names such as "mag-dc " match. Only devices on a
            // recognised UDP port with the name MAG-DC or MAG-TDC are added.
            string eth = udev.EtherName.ToUpper().Trim();
            if (UDPnet.IsUdpPort(udev.connection.remotePort))
            {
                if (eth == "MAG-DC" || eth == "MAG-TDC")
                {
                    SearchDeviceListAdd(udev);
                }
            }
            // Runs even when the device was filtered out, so the IP button always follows whether
            // the grid has any rows.
            if (dataGridView1.Rows.Count > 0)
            {
                buttonDeviceIP.Enabled = true;
            }
            else
            {
                buttonDeviceIP.Enabled = false;
            }
        }

        /// <summary>
        /// Обновить список найденных модулей
        /// </summary>
        public void ShowDevices1()
        {
            // The list and the grid columns are cleared together so the duplicate check in
            // SearchDeviceInList matches what the grid shows. Clearing the columns also leaves the
            // grid with no rows.
            SearchDeviceList.Clear();
            dataGridView1.Columns.Clear();
            dataGridView1.Columns.Add("mac", "Mac");
            dataGridView1.Columns.Add("ip", "IP");
            dataGridView1.Columns.Add("port", "Port");
            dataGridView1.Columns.Add("name", "Name");
            dataGridView1.Columns[0].Width = 120;
            dataGridView1.Columns[1].Width = 100;
            dataGridView1.Columns[2].Width = 100;
            dataGridView1.Columns[3].Width = 180;
            dataGridView1.AllowUserToAddRows = false;
            dataGridView1.AllowUserToDeleteRows = false;
            dataGridView1.AllowUserToOrderColumns = false;
            dataGridView1.AllowUserToResizeColumns = true;
            dataGridView1.AllowUserToResizeRows = false;
            // MAC keys are copied under the lock, then each device is looked up again under a
            // short lock. A device removed in between is skipped, and the slower
            // SearchDeviceListAdd runs without holding the lock.
            List<string> keys = new List<string>();
            lock (UDPnet.DeviceList)
            {
                foreach (var item in UDPnet.DeviceList.Values)
                    keys.Add(item.MacStr);
            }
            for (int n = 0; n < keys.Count; n++)
            {
                UDPnet.Device dev = null;
                lock (UDPnet.DeviceList)
                {
                    if (UDPnet.DeviceList.ContainsKey(keys[n]))
                        dev = UDPnet.DeviceList[keys[n]];
                }
                if (dev != null)
                    SearchDeviceListAdd(dev);
            }
            // Sorts the rows by the MAC column, ascending.
            dataGridView1.Sort(dataGridView1.Columns[0], ListSortDirection.Ascending);
            dataGridView1.Update();
        }

        /// <summary>
        /// Проверка наличия модуля в DG панели "Поиск".
        /// Используется при добавлении в "SearchDG" новых модулей.
        /// </summary>
        /// <param name="newDev">Структура контрольного устройства</param>
        /// <returns>"true" - Есть устройство с таким MAC</returns>
        private bool SearchDeviceInList(UDPnet.Device newDev)
        {
            // A linear scan comparing MacStr. Two entries with the same MAC count as one device
            // whatever their IP or port.
            foreach (UDPnet.Device dev in SearchDeviceList)
            {
                if (dev.MacStr == newDev.MacStr)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Добавление устройства в DG панели "Поиск".
        /// </summary>
        /// <param name="udev">структура устройства</param>
        private void SearchDeviceListAdd(UDPnet.Device udev)
        {
            // The device is read before the duplicate check, so the read also runs for devices
            // already listed. Its result is only logged, and the row is added even when the read
            // fails.
            bool ok = UDPnet.ReadDevice(udev);
            Log.Add("DeviceListAdd - ReadDevice - " + ok);
            if (SearchDeviceInList(udev)) return;
            SearchDeviceList.Add(udev);
            // The cell order must match the Mac, IP, Port and Name columns created in
            // ShowDevices1.
            object[] L = { Functions.BytesToMac(udev.Mac), Functions.BytesToIP(udev.Ip), udev.connection.remotePort, udev.EtherName.Trim() };
            dataGridView1.Rows.Add(L);
        }

        /// <summary>
        /// Вызов формы для редактирования IP и порта выбранного модуля.
        /// </summary>
        /// <param name="devMac">MAC адрес выбранного модуля</param>
        private void EditIP(string devMac)
        {
            UDPnet.UDPLog.Add("EditIP mac=" + devMac);
            // devMac must be in the same format as the UDPnet.DeviceList keys, or the user sees
            // the "No Device" message and nothing changes.
            if (!UDPnet.DeviceList.ContainsKey(devMac))
            {
                MessageBox.Show("No Device with Mac=" + devMac);
                UDPnet.UDPLog.Show("No Device with Mac=" + devMac);
                return;
            }
            UDPnet.Device Device = UDPnet.DeviceList[devMac];
            if (!UDPnet.ReadDevice(Device))
            {
                UDPnet.UDPLog.Add("EditIP : ReadDevice timeout");
                return;
            }
            // The device is switched to TCP_Server mode before the dialog if it is in any other
            // mode, and that change stays whatever the user then chooses.
            if (Device.workMode != UDPnet.WorkMode.TCP_Server)
            {
                UDPnet.SetServerMode(Device, UDPnet.WorkMode.TCP_Server);
            }

            EditIPForm.udevice = Device;
            EthernetReset = true;
            // Interface.ActiveForm points at the dialog only while ShowDialog blocks, and it is
            // cleared as soon as the dialog returns.
            Interface.ActiveForm = EditIPForm;
            EditIPForm.ShowDialog();
            Interface.ActiveForm = null;
            // The search is repeated only when the user pressed OK and SaveDevice succeeded.
            // Thread.Sleep(2500) runs on the UI thread, so the window does not respond during that
            // wait. The buttons are disabled before the wait and enabled again afterwards.
            if (EditIPForm.Result == DialogResult.OK)
                if (UDPnet.SaveDevice(Device))
                { // всё записалось - ждём
                    ButtonDisable(buttonRoom);
                    ButtonDisable(buttonSearch);
                    ButtonDisable(buttonDeviceIP);
                    Thread.Sleep(2500);
                    SearchDC();
                    ButtonEnable(buttonRoom);
                    ButtonEnable(buttonSearch);
                    ButtonEnable(buttonDeviceIP);
                }

            Thread.Sleep(200);
            EthernetReset = false;
        }
        #endregion // Search, IP, port

        #region UDP Log
        // показывает блок "UDPLog"
        public void ShowUDPLog()
        {
            // Locking listBox1 makes this update wait for any other code holding the same lock.
            // The box then gets a fresh copy of UDPLog in place of its old contents.
            lock (listBox1)
            {
                listBox1.Items.Clear();
                listBox1.Items.AddRange(UDPnet.UDPLog.ToArray());
            }
        }
        #endregion  // UDP Log
    }

}
