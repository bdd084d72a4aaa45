/*
 * Connects the form to a group of amplifiers over TCP and fills the room grid and the two
 * channel-mapping grids from the device data. ConnectToGroup takes the selected device from the
 * search grid, puts it in TCP server mode and passes its IP and port to ConnectToGroupIP.
 * ConnectToGroupIP rebuilds the room grid, connects, reads passports, adds one row per device,
 * then reads device parameters under a progress window with ReadFinal as the completion step.
 * ReadFinal decodes aliases and fills the grid and presets on the UI thread. Static flags on
 * Interface (ConnectionCancel, ReadingData, PasportLoaded, AppExit) and TCPnet.DeviceList, keyed
 * by device Id, carry the state between these methods. Several grid writes use dev.Id as the row
 * index, so rows have to stay in Id order.
 */
using System;
using System.ServiceProcess;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace Cinema
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// The search grid dataGridView1 is read by column index: 0 is the MAC used as the key into
        /// UDPnet.DeviceList, 1 the IP, 2 the port and 3 the room name, always from the row of the
        /// first selected cell.
        /// </summary>
        ListBox listBox1;
        Button buttonSearch;
        DataGridView dataGridView1;
        DataGridView dataGridRoom;
        DataGridView dataGridMapCinema;
        DataGridView dataGridMapCommon;
        ToolStripStatusLabel toolStripStatusLabel1;
        Label label1;
        TabControl tabControl1;
        Button buttonDeviceIP;
        Button buttonRoom;
		Button buttonMaping;
		Button buttonControl;
		Button buttonEQ;
		Button buttonUpdate;
		Button buttonTest;
        Label label9;
        private DataGridViewTextBoxColumn ID;
        private DataGridViewTextBoxColumn Model;
        private DataGridViewTextBoxColumn Serial;
		Button buttonConfig;
		ComboBox comboBoxIP;
        Button buttonWizard;
        Panel panel20;
        TabControl tabControlWizard;
        DataGridView dataGridWampReal;
        DataGridView dataGridWampVirtual;
        Panel panelWRack;
        Button buttonColor;

        /// <summary>
        /// Replaces the list box contents with every entry of Log, under a lock on the list box.
        /// The lock only keeps out other code that locks the same list box.
        /// </summary>
        public void ShowTCPTest()
        {
            lock (listBox1)
            {
                listBox1.Items.Clear();
                listBox1.Items.AddRange(Log.ToArray());
            }
        }

        private void button2_Click(object sender, EventArgs e)
        {
            ShowUDPLog();
        }

        /// <summary>
        /// Returns "" only when the grid has no rows. Otherwise it expects a selected cell and
        /// reads column 3 of that cell's row.
        /// </summary>
        private string GetRoomName()
        {
            if (dataGridView1.Rows.Count == 0)
                return "";
            return dataGridView1[3, dataGridView1.SelectedCells[0].RowIndex].Value.ToString();
        }

        /// <summary>
        /// The MAC from column 0 is used by ShowDeviceIP and ConnectToGroup to look up the device
        /// in UDPnet.DeviceList.
        /// </summary>
        private string GetDeviceMac()
        {
            if (dataGridView1.Rows.Count == 0)
                return "";
            return dataGridView1[0, dataGridView1.SelectedCells[0].RowIndex].Value.ToString();
        }

        /// <summary>
        /// Does nothing while EthernetReset is set. Otherwise it stops the UDP search first and
        /// then opens the IP editor for the selected device's MAC.
        /// </summary>
        private void ShowDeviceIP()
        {
            Log.Add("- user DeviceIP");
            if (EthernetReset) return;
            UDPnet.StopSearch();
            string mac = GetDeviceMac();
            EditIP(mac);
        }

        private void UpdateGroupList()
        {
            FillGroupGrid();
        }

        /// <summary>
        /// Write-only shortcut for the status text in label1, used for short usage hints during and
        /// after loading.
        /// </summary>
        private string Hint
        {
            set { label1.Text = value; }
        }

        /// <summary>
        /// Returns without reconnecting when the Room section is already active or the section is
        /// undefined, so a repeated click on the room button does not start a second load.
        /// </summary>
        void ConnectToGroup()
        {
            Log.Add("- user Room");
            Generator.CheckOff();
            if (
                Interface.Section == Interface.Sections.Room ||
                Interface.Section == Interface.Sections.Undefined
                )
                return;
            Interface.ActivateSection(Interface.Sections.Load);
            ButtonActivate(buttonRoom);
            // The selected device is switched to TCP server mode only when it reports another
            // mode, before its IP and port are taken for the TCP connection below.
            if (dataGridView1.Rows.Count > 0)
            {
                string mac = GetDeviceMac();
                label9.Text = GetRoomName();
                if (UDPnet.DeviceList[mac].workMode != UDPnet.WorkMode.TCP_Server)
                {
                    UDPnet.SetServerMode(UDPnet.DeviceList[mac], UDPnet.WorkMode.TCP_Server);
                }
            }
            string ip = "";
            string port = "";
            // Returns early only when both grids are empty. With an empty device grid but a filled
            // room grid, it connects with an empty ip and port.
            if (dataGridView1.Rows.Count == 0 && dataGridRoom.Rows.Count == 0)
                return;
            if (dataGridView1.Rows.Count > 0)
            {
                ip = dataGridView1[1, dataGridView1.SelectedCells[0].RowIndex].Value.ToString();
                port = dataGridView1[2, dataGridView1.SelectedCells[0].RowIndex].Value.ToString();
            }

            ConnectToGroupIP(ip, port);
            // The MainTabs value is cast to a page index, so the enum order has to match the page
            // order of tabControl1.
            tabControl1.SelectTab((int)MainTabs.tabRoom);
        }

        /// <summary>
        /// Puts the IP at the head of the IP list and refreshes the combo box. After that it takes
        /// one of three paths: a refresh only for a channel source selection (which also clears
        /// that flag), a refresh only once passports were loaded, or a full load. PasportLoaded is
        /// set before the load begins, so any later call only refreshes the grid, even if this load
        /// stops early.
        /// </summary>
        private void ConnectToGroupIP(string ip, string port)
        {
            Interface.IpListAddToTop(ip);
            Interface.AmpIp = ip;
            IpListUpdate();
            Hint = "Double click - device parameters.";
            if (Interface.ChannelSourceSelection)
            {
                FillGroupGrid();
                Interface.ChannelSourceSelection = false;
                return;
            }
            if (Interface.PasportLoaded)
            {
                FillGroupGrid();
                return;
            }
            Interface.PasportLoaded = true;
            Hint = "Load ...";
            // Stays true until ReadFinal clears it. While it is true, double-clicking a room row
            // does not open the device editor.
            Interface.ReadingData = true;
            // The column order is relied on elsewhere: column 1 (ID) is parsed on double-click,
            // column 3 (Name) is written by the paint handler, and columns 4, 5, 9 and 10 are
            // written by FillGroupGrid.
            dataGridRoom.Columns.Clear();
            dataGridRoom.Columns.Add("n", "№");
            dataGridRoom.Columns[0].Width = 50;
            dataGridRoom.Columns.Add("id", "ID");
            dataGridRoom.Columns[1].Width = 50;
            dataGridRoom.Columns.Add("name", "Model");
            dataGridRoom.Columns[2].Width = 100;
            dataGridRoom.Columns.Add("alias", "Name");
            dataGridRoom.Columns[3].Width = 100;
            dataGridRoom.Columns.Add("ch1", "Ch1");
            dataGridRoom.Columns[4].Width = 100;
            dataGridRoom.Columns.Add("ch2", "Ch2");
            dataGridRoom.Columns[5].Width = 100;
            dataGridRoom.Columns.Add("hw", "HW");
            dataGridRoom.Columns[6].Width = 50;
            dataGridRoom.Columns.Add("fw", "FW");
            dataGridRoom.Columns[7].Width = 50;
            dataGridRoom.Columns.Add("serial", "Serial");
            dataGridRoom.Columns[8].Width = 100;
            dataGridRoom.Columns.Add("StBy", "StBy");
            dataGridRoom.Columns[9].Width = 50;
            dataGridRoom.Columns.Add("Signal", "Signal");
            dataGridRoom.Columns[10].Width = 50;
            // Sorting is turned off because FillGroupGrid and the paint handler address rows by
            // device Id. A user sort would put values on the wrong devices.
            SortOff(dataGridRoom);
            toolStripStatusLabel1.Text = ip + " : " + port;
            // Cleared before connecting, so a cancel left over from an earlier attempt does not
            // stop this one.
            Interface.ConnectionCancel = false;
            if (TCPnet.Connect(ip))
            {
                Log.Add(" --- before ResetAddr " + time.Delta());
                // The address reset runs under a progress window before passports are read. The
                // time.Delta entries around it log how long each stage took.
                Progress.Show(this, "Connect to Room...", TCPnet.ResetAddr);
                Log.Add(" --- ResetAddr -> GetPasportAll " + time.Delta());

                ExitStatus es = TCPnet.GetPasportAll();
                // An unsupported model sends the user back to the Network section. The group
                // buttons stay disabled, because only the success path below enables them.
                if (es == ExitStatus.DifferentModel)
                {
                    Log.Show("Amplifier not supported by this software.", "Wron model");
                    Interface.ActivateSection(Interface.Sections.Network);
                    ActivateNetwork();
                    return;
                }
                if (es != ExitStatus.Ok)
                {
                    Log.Show("Pasport load error.");
                }
                else
                {
                    Log.Add(" --- after GetPasportAll " + time.Delta());
                    // TCPnet.DeviceList is keyed by integer Id, so DeviceList[0] is the device
                    // with Id 0, not simply the first entry. With no devices the method returns
                    // before any rows are added.
                    if (TCPnet.DeviceList.Count == 0)
                        return;
                    TCPnet.Device dev = TCPnet.DeviceList[0];
                    // The control bits of device 0 are read first because its cinema mode, held in
                    // TData, drives the macro and the audio system resend for the whole group.
                    MasterVolume.Leveling();
                    TCPnet.ReadControlBits(dev);
                    TCPnet.MakroCinemaMode(dev.TData.CinemaMode);
                    TCPnet.AudioSystemResend();
                    // Reads each device's amplifier mode before adding its row. A cancel at this
                    // point returns and leaves only the rows added so far.
                    foreach (TCPnet.Device dev1 in TCPnet.DeviceList.Values)
                    {
                        TCPnet.ReadAMPmode(dev1);
                        if (Interface.ConnectionCancel)
                            return;
                        // Nine values fill the first nine columns. Column 0 is the 1-based number
                        // (Id 0 shows as 1) and column 1 is the raw Id. The "Load..." placeholders
                        // for the name and channel columns are later replaced by FillGroupGrid and
                        // the paint handler, and StBy and Signal stay empty until FillGroupGrid
                        // runs.
                        object[] oa =
                        {
                            dev1.Id + 1,
                            dev1.Id,
                            dev1.Model,
                            "Load...",
                            "Load...",
                            "Load...",
                            dev1.Pasport.Hw,
                            dev1.Pasport.Fw,
                            Functions.BytesToHex(dev1.Pasport.Serial)
                        };
                        dataGridRoom.Rows.Add(oa);
                    }
                    // ReadDeviceParameters runs under a second progress window, and ReadFinal
                    // receives its exit status when it finishes. The room, mapping, control and EQ
                    // buttons are enabled right after this call is made.
                    Progress.Show(this, "Load parameters...", TCPnet.ReadDeviceParameters, ReadFinal);
                    ButtonEnable(buttonRoom);
                    ButtonEnable(buttonMaping);
                    ButtonEnable(buttonControl);
                    ButtonEnable(buttonEQ);
                }
            }

        }

        /// <summary>
        /// Completion step for the parameter read. When the app is exiting, the error box is not
        /// shown. ReadingData is cleared even after an error, which re-enables double-click
        /// editing. The grid and device updates are queued to the form's thread with BeginInvoke,
        /// so they run after this method returns, and they check the exit and cancel flags again at
        /// each stage.
        /// </summary>
        private void ReadFinal(ExitStatus es)
        {
            if (es != ExitStatus.Ok)
            {
                if (Interface.AppExit) return;
                MessageBox.Show("Error 021. Devices read error.");
            }
            Interface.ReadingData = false;
            Log.Add("HideProgress");

            if (Interface.AppExit) return;
            if (Interface.ConnectionCancel) return;
            BeginInvoke(new MethodInvoker(() =>
            {
                foreach (TCPnet.Device dev in TCPnet.DeviceList.Values)
                {
                    if (Interface.AppExit)
                        return;
                    if (Interface.ConnectionCancel)
                        return;
                    // The byte at offset 22 of ChNameBin is taken as the alias length, and the
                    // alias bytes start at offset 23. A length of 4, for example, decodes bytes 23
                    // to 26 as UTF-8. A length of 0 or above 10 leaves the alias empty.
                    int aliasLength = Functions.Cut(dev.ChNameBin, 22, 1)[0];
                    dev.Alias = "";
                    if (0 < aliasLength && aliasLength <= 10)
                        dev.Alias = Encoding.UTF8.GetString(Functions.Cut(dev.ChNameBin, 23, aliasLength));
                }

                if (Interface.ConnectionCancel)
                    return;
                FillGroupGrid();
                if (Interface.ConnectionCancel)
                    return;
                FillChannelPresets();
                if (TCPnet.DeviceList.Count == 0)
                    return;
                // Device 0's control bits are read again here, and its cinema mode becomes both
                // the interface-wide mode and the group's mode. ConnectedToGroup is set only when
                // this point is reached, meaning nothing was cancelled and at least one device
                // exists.
                TCPnet.Device dev0 = TCPnet.DeviceList[0];
                TCPnet.ReadControlBits(dev0);
                Interface.CinemaMode = dev0.TData.CinemaMode;
                TCPnet.DeviceGroup.CinemaMode = Interface.CinemaMode;
                ActivateTab(TabState.Group);
                Hint = "Double click - device parameters.";
                Interface.ConnectedToGroup = true;
            }));
        }

        /// <summary>
        /// For each channel, finds the preset named by the device's PresetNames entry at the
        /// channel's PresetN. The speaker, impedance, connection and range are copied from that
        /// preset. When the lookup returns null, the channel keeps its current values.
        /// </summary>
        void FillChannelPresets()
        {
            foreach (TCPnet.Device dev in TCPnet.DeviceList.Values)
            {
                foreach (TCPnet.Device.Channel ch in dev.CL)
                {
                    // A preset number past the 50 slots means no preset; that channel is skipped.
                    if (ch.PresetN >= 50)
                        continue;
                    Presets.Preset p = Presets.GetPresetByName(dev.PresetNames[ch.PresetN], 0);
                    if (p != null)
                    {
                        ch.Speaker = p.Speaker;
                        ch.Imp = p.Impedance;
                        ch.Conn = p.Connection;
                        ch.Way_Range = p.Range;
                    }
                }
            }
        }

        /// <summary>
        /// Returns false when the room grid has no rows yet (no passport load), when the user
        /// cancels a failed read, or when the connection is cancelled. It returns true after every
        /// device row has been updated.
        /// </summary>
        private bool FillGroupGrid()
        {
            if (dataGridRoom.Rows.Count == 0)
                return false;

            var devicelist = new List<TCPnet.Device>();

            // The devices are copied out under the lock, so the lock is not held during the
            // network reads and message boxes in the loop below.
            lock (TCPnet.DeviceList)
                foreach (TCPnet.Device dev in TCPnet.DeviceList.Values) devicelist.Add(dev);
            for (int i = 0; i < devicelist.Count; i++)
            {
                TCPnet.Device dev = devicelist[i];
                // Retries the control-bit read for as long as the user answers Retry. Cancel
                // abandons the whole refresh, leaving earlier rows updated and later ones
                // unchanged.
                while (!TCPnet.ReadControlBits(dev))
                    if (MessageBox.Show("Read device error", "Error", MessageBoxButtons.RetryCancel) == DialogResult.Cancel)
                        return false;

                if (Interface.ConnectionCancel)
                    return false;
                dataGridRoom[4, dev.Id].Value = dev.CL[0].Type;
                dataGridRoom[5, dev.Id].Value = dev.CL[1].Type;
                dataGridRoom[9, dev.Id].Value = (dev.TData.Standby.Value ? "+" : "-");
                Boolean mute = false;
                foreach (TCPnet.Device.Channel chan in dev.CL)
                    if (chan.Mute)
                        mute = true;
                // Column 10 combines the signal flag with a mute mark set when any channel is
                // muted. For example, signal on with one muted channel gives "+ Mute", and no
                // signal with no mute gives "- " with a trailing space.
                string s = (dev.TData.Signal.Value ? "+" : "-") + " " + (mute ? "Mute" : "");
                dataGridRoom[10, dev.Id].Value = s;
                Log.Add("dev="+dev.Id + " M0="+ dev.TData.Mute0_Off.Value + " M1=" + dev.TData.Mute1_Off.Value);
            }
            return true;
        }

        /// <summary>
        /// Builds the cinema mapping grid with two rows per device, one for channel 0 and one for
        /// channel 1, in DeviceList order. ColoriseGridCinema relies on this layout when it
        /// addresses row i * 2 + c.
        /// </summary>
        void FillGridCinema()
        {
            if (Interface.ConnectionCancel)
                return;
            dataGridMapCinema.Rows.Clear();
            List<String> cd = ChannelTypesFromAmps();
            var colName = new DataGridViewTextBoxColumn();
            for (int i = 0; i < cd.Count; i++)
            {
                if (i < 10)
                    continue;
                colName = new DataGridViewTextBoxColumn();
                colName.Name = cd[i];
                colName.HeaderText = cd[i];
                colName.Width = 70;
            }
            // For each device, a single-terminal request and a wait come before the channel
            // selector read, which is tried up to three times and stops at the first success. The
            // current cinema mode is stamped on every channel before the rows are built.
            foreach (TCPnet.Device dev in TCPnet.DeviceList.Values)
            {
                TCPnet.RequestTerminal(dev.Id, Terminal.TerminalMode.Single);
                TCPnet.WaitData(35, 500);
                for (int i = 0; i < 3; i++)
                {
                    if (TCPnet.ReadChannelSelector(dev)) break;
                }
                for (int i = 0; i < dev.CL.Count; i++)
                    dev.CL[i].Cinema = Interface.CinemaMode;
                FillCellCinema(dev, 0, cd.Count);
                FillCellCinema(dev, 1, cd.Count);
            }
			DataGridViewCellStyle style = new DataGridViewCellStyle();
			style.BackColor = Color.Gainsboro;
			// With no amplifier connected the grid has no rows to mark.
			if (dataGridMapCinema.Rows.Count > 0)
				dataGridMapCinema.Rows[0].Cells[0].Style = style;

			SortOff(dataGridMapCinema);
            ColoriseGridCinema();
        }

        /// <summary>
        /// Builds one row of count + 2 cells: column 0 holds the label, column 1 the preset name,
        /// and each channel type takes one column after that. The default column is the type index
        /// + 2. ASelector 0 or 1 moves the entry to column 10 or 11. ASelector 2 or 3 uses
        /// DSelector / 2 * 2 + ASelector - 2, with a DSelector above 9 treated as 2. For example,
        /// DSelector 5 and ASelector 3 give 2 * 2 + 1 = column 5.
        /// </summary>
        void FillCellCinema(TCPnet.Device dev, int cN, int count)
        {
            TCPnet.Device.Channel curCh = dev.CL[cN];
            var item = new string[count + 2];
            item[0] = (dev.Id + 1) + "  " + dev.Model + "   (" + dev.Alias + ") - Ch." + (cN + 1);
            item[1] = Presets.GetPresetName(curCh);
            int curColumn = ChannelTypes.TypeN(curCh.Type) + 2;
            int sel = dev.DSelector;
            if (sel > 9)
                sel = 2;
            int selA = curCh.ASelector;
            if (selA == 0 || selA == 1)
                curColumn = 10 + selA;
            if (selA == 2 || selA == 3)
                curColumn = sel / 2 * 2 + selA - 2;
            item[curColumn] = GetCellNameCinema(curCh);
            dataGridMapCinema.Rows.Add(item);
            // Each cell of the new row is tagged with the device Id, the channel and Input =
            // column - 2. Type columns therefore get input 0 and up, while the label and preset
            // cells get -2 and -1.
            foreach (DataGridViewCell cell in dataGridMapCinema.Rows[dataGridMapCinema.Rows.Count - 1].Cells)
                cell.Tag = new CellTag { DevN = dev.Id, ChN = cN, Input = cell.ColumnIndex - 2 };
        }

        /// <summary>
        /// Collects every type name from ChannelTypes in index order and logs each one. The count
        /// sizes the row arrays of both mapping grids.
        /// </summary>
        List<String> ChannelTypesFromAmps()
        {
            Log.Add(" TYPES :");        // typeList
            var types = new List<string>();
            for (int i = 0; i < ChannelTypes.Count; i++)
            {
                string type = ChannelTypes.Type(i);
                types.Add(type);
                Log.Add("(" + type + ")");
            }
            return types;
        }

        /// <summary>
        /// The cell shows a check mark by default, or the channel name when one is set. When
        /// ChannelTypes.SelectorCheck rejects the channel, the text becomes the type followed by
        /// the name.
        /// </summary>
        string GetCellNameCinema(TCPnet.Device.Channel chan)
        {
            TCPnet.Device dev = chan.Device;
            string str = "√";
            int sel1 = chan.Device.DSelector / 2;
            int sel2 = chan.TypeN / 2;
            if (chan.Name.Length > 0) str = chan.Name;
            if (!ChannelTypes.SelectorCheck(chan))
                str = chan.Type + chan.Name;
            return str;
        }

        /// <summary>
        /// As the code runs, Analog and Digital ADX modes both produce the channel type followed by
        /// its name. Unknown or any other mode keeps the check mark plus the A and D selectors; for
        /// example, ASelector 2 with DSelector 4 gives "√A2D4".
        /// </summary>
        string GetCellNameCom(TCPnet.Device dev, int cN)
        {
            bool dev4a40 = false;
            string str = "√";
            int sel = dev.CL[cN].ASelector;
            int dSel = dev.DSelector;
            string name = dev.CL[cN].Name;
            str = str + "A" + sel + "D" + dSel;
            switch (dev.AmpModeADX)
            {
                case TCPnet.Device.AmpModeADXEnum.Analog:
                    if (dev4a40)
                        str = "An" + sel + " (" + name + ")";
                    else
                        str = dev.CL[cN].Type + dev.CL[cN].Name;
                    break;
                case TCPnet.Device.AmpModeADXEnum.Digital:
                    if (dev4a40)
                    {
                        if (sel == 0 || sel == 1)
                            str = "A" + sel + "C" + cN + " (" + name + ")";
                        if (sel == 2 || sel == 3)
                            str = "A" + sel + "D" + dSel + "C" + cN + " (" + name + ")";
                    }
                    else
                        str = dev.CL[cN].Type + dev.CL[cN].Name;
                    break;
                case TCPnet.Device.AmpModeADXEnum.Unknown: break;
                default: break;
            }
            return str;
        }

        /// <summary>
        /// Fills the common mapping grid. Unlike the cinema grid, it makes no terminal request,
        /// reads the selector only once and also reads control bits. It adds a row for every
        /// channel in CL. ColoriseGridCommon addresses rows i * 2 and i * 2 + 1, which matches this
        /// layout when each device has two channels.
        /// </summary>
        void ChannelSourceCommon()
        {
            dataGridMapCommon.Rows.Clear();
            List<String> cd = ChannelTypesFromAmps();
            var colName = new DataGridViewTextBoxColumn();
            for (int i = 0; i < cd.Count; i++)
            {
                if (i < 10) continue;
                colName = new DataGridViewTextBoxColumn();
                colName.Name = cd[i];
                colName.HeaderText = cd[i];
                colName.Width = 70;
            }
            foreach (TCPnet.Device dev in TCPnet.DeviceList.Values)
            {
                TCPnet.ReadChannelSelector(dev);
                TCPnet.ReadControlBits(dev);
                for (int i = 0; i < dev.CL.Count; i++)
                {
                    dev.CL[i].Cinema = Interface.CinemaMode;
                    FillCellsComm(dev, cd.Count, i);
                }
            }
            SortOff(dataGridMapCommon);
            ColoriseGridCommon();
        }

        /// <summary>
        /// Uses the same column rule as FillCellCinema, but the default column is 2. The chosen
        /// column minus 2 is stored as the channel's TypeN, which ColoriseGridCommon uses for
        /// pairing and for the yellow mark. For example, DSelector 4 with ASelector 2 gives column
        /// 4 and TypeN 2, and ASelector 1 gives column 11 and TypeN 9.
        /// </summary>
        void FillCellsComm(TCPnet.Device dev, int count, int cN)
        {
            var item = new string[count + 2];
            // The label uses the raw Id, unlike the cinema grid, which uses Id + 1.
            item[0] = dev.Id + "  " + dev.Model + "   (" + dev.Alias + ") - Ch." + (cN + 1);
            item[1] = Presets.GetPresetName(dev.CL[cN]);
            int curColumn = 2;
            int sel = dev.DSelector;
            if (sel > 9)
                sel = 2;
            int selA = dev.CL[cN].ASelector;
            if (selA == 0 || selA == 1)
                curColumn = 10 + selA;
            if (selA == 2 || selA == 3)
                curColumn = sel / 2 * 2 + selA - 2;
            dev.CL[cN].TypeN = curColumn - 2;
            item[curColumn] = "Error";
            item[curColumn] = GetCellNameCom(dev, cN);
            dataGridMapCommon.Rows.Add(item);
            foreach (DataGridViewCell cell in dataGridMapCommon.Rows[dataGridMapCommon.Rows.Count - 1].Cells)
                cell.Tag = new CellTag { DevN = dev.Id, ChN = cN, Input = cell.ColumnIndex - 2 };
        }

        private void button4_Click(object sender, EventArgs e)
        {
            ShowTCPTest();
        }

        private void Form1_Shown(object sender, EventArgs e)
        {
            FirstStart();
        }

        /// <summary>
        /// One-time setup when the form is first shown. The group buttons start disabled, and
        /// ConnectToGroupIP enables four of them only after a successful passport read. The timer
        /// is started here because later log lines report time.Delta. If the preset file cannot be
        /// read, the form closes and the return skips the rest of the setup.
        /// </summary>
        void FirstStart()
        {
            Log.Add("********** Log Start **********");
            TCPnet.NetTest(true);
            buttonTest.Visible = Interface.Debug;
            buttonWizard.Visible = Interface.Debug;
            ButtonDisable(buttonRoom);
            ButtonDisable(buttonMaping);
            ButtonDisable(buttonControl);
            ButtonDisable(buttonEQ);
            ButtonDisable(buttonUpdate);
            ButtonDisable(buttonConfig);
            Interface.MainForm = this;
            Interface.ActivateNetworkDelegate = ActivateNetwork;
            time.Start();
            Log.Add(" --- FirstStart " + time.Delta());
            AppConfig.Data.SystemUnit = SystemUnits.Metric;
            buttonDeviceIP.Enabled = false;

            ActivateTab(TabState.Search);
            toolStripStatusLabel1.Text = "Not connected !";
            if (!Presets.ReadFromFile())
            {
                MessageBox.Show("Preset list file not found.", "Error");
                Close();
                return;
            }

            // Removing the handler before adding it keeps it registered only once, even if this
            // setup runs again.
            DrawControll.ChannelSourceSelectEvent -= ChannelSouceSelectHandle;
            DrawControll.ChannelSourceSelectEvent += ChannelSouceSelectHandle;
            TCPnet.IPset.Read();
            // Flat buttons with a 0 by 1 fixed item size, together with the negative offset and
            // the enlarged size, push the tab strip and borders outside the parent. The tab
            // control then acts as a set of pages switched only from code.
            tabControl1.Appearance = TabAppearance.FlatButtons;
            tabControl1.ItemSize = new Size(0, 1);
            tabControl1.SizeMode = TabSizeMode.Fixed;
            tabControl1.Left = -4;
            tabControl1.Top = -5;
            tabControl1.Width = tabControl1.Parent.Width + 8;
            tabControl1.Height = tabControl1.Parent.Height + 10;
            tabControlWizard.Appearance = TabAppearance.FlatButtons;
            tabControlWizard.ItemSize = new Size(0, 1);
            tabControlWizard.SizeMode = TabSizeMode.Fixed;
            ActivateNetwork();
            LoadIpList();
            Interface.ProjectConnectionsPanel = panel20;

            // A new Project is created, and its drawing's group-edit, parameter-change and
            // selection events are routed to this form before the rack panel is attached.
            Interface.Project = new Project();
            Interface.Project.Drawing.EditGroupHandleEvent += GroupEditHandle;
            Interface.Project.Drawing.ParameterChanged += ParameterChangeHandler;
            Interface.Project.Drawing.Selected += ShowPresetList;
            Interface.Project.Drawing.SetRackPanel(panelWRack);
            SortOff(dataGridWampReal);
            SortOff(dataGridWampVirtual);
            Interface.ColorControll = buttonSearch.BackColor;
            Interface.InitColors();
            Interface.ChangeColorScheme(buttonColor);
            SetColors(this);
        }

        /// <summary>
        /// Walks the whole control tree recursively and colours by exact type name, so controls of
        /// derived types fall through to the default case. Buttons and status strips with empty
        /// Text keep their colours. Each call also resets the form's own back colour.
        /// </summary>
        void SetColors(Control control)
        {
            BackColor = Interface.Colors.WindowBack;

            foreach (Control c in control.Controls)
            {
                switch (c.GetType().ToString())
                {
                    case "System.Windows.Forms.StatusStrip":
                    case "System.Windows.Forms.Button":
                        if (c.Text != "")
                        {
                            c.BackColor = Interface.Colors.ButtonBack;
                            c.ForeColor = Interface.Colors.ButtonText;
                        }
                        break;
                    case "System.Windows.Forms.Panel":
                        {
                            c.BackColor = Interface.Colors.WindowBack;
                            c.ForeColor = Interface.Colors.WindowText;
                            break;
                        }
                    case "System.Windows.Forms.TabControl":
                        {
                            c.BackColor = Interface.Colors.WindowBack;
                            c.ForeColor = Interface.Colors.WindowText;
                            break;
                        }
                    case "System.Windows.Forms.TabPage":
                        {
                            c.BackColor = Interface.Colors.WindowBack;
                            c.ForeColor = Interface.Colors.WindowText;
                            break;
                        }
                    default: break;
                }
                SetColors(c);
            }
        }

        /// <summary>
        /// Reloads the combo box from Interface.IpList and selects the first entry when there is
        /// one. An empty list leaves nothing selected.
        /// </summary>
        private void LoadIpList()
        {
            comboBoxIP.Items.Clear();
            comboBoxIP.Items.AddRange(Interface.IpList.ToArray());
            if (comboBoxIP.Items.Count > 0)
                comboBoxIP.SelectedIndex = 0;
        }

        /// <summary>
        /// Sorting is turned off on every column because the grids are addressed by row index and
        /// would lose their device order if the user sorted them.
        /// </summary>
        void SortOff(DataGridView grid)
        {
            foreach (var column in grid.Columns)
                ((DataGridViewColumn)column).SortMode = DataGridViewColumnSortMode.NotSortable;
        }

        /// <summary>
        /// Ignored while data is being read. The ID is parsed from column 1 of the selected row;
        /// when parsing fails, TryParse leaves id at 0, so device 0 is asked for.
        /// </summary>
        private void dataGridRoom_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (Interface.ReadingData)
                return;
            int.TryParse(dataGridRoom[1, dataGridRoom.SelectedCells[0].RowIndex].Value.ToString(), out int id);
            EditDevice(id);
        }

        /// <summary>
        /// Logs an error for an unknown Id instead of opening the editor. Interface.ActiveForm
        /// points to the editor only while the modal dialog is open and is cleared when ShowDialog
        /// returns.
        /// </summary>
        private void EditDevice(int id)
        {
            if (!TCPnet.DeviceList.Keys.Contains(id))
            {
                Log.Show("Error: There is no device with ID=" + id);
                return;
            }
            EditDeviceForm.dev = TCPnet.DeviceList[id];
            Interface.ActiveForm = EditDeviceForm;

            EditDeviceForm.ShowDialog();
            Interface.ActiveForm = null;
        }

        /// <summary>
        /// Copies each device's alias into column 3 on every paint, but only when the row count
        /// equals the device count, because rows are addressed by device Id.
        /// </summary>
        private void dataGridView2_Paint(object sender, PaintEventArgs e)
        {
            if (dataGridRoom.Rows.Count != TCPnet.DeviceList.Count) return;
            foreach (TCPnet.Device dev in TCPnet.DeviceList.Values)
                dataGridRoom[3, dev.Id].Value = dev.Alias;
        }

        /// <summary>
        /// Rows are banded in pairs, so each device's two rows share a shade. The counter flips the
        /// flag after every second row: rows 0 and 1 are Gainsboro, rows 2 and 3 WhiteSmoke, rows 4
        /// and 5 Gainsboro again. Column 0 is left-aligned and every other column is centred.
        /// </summary>
        private void ColoriseGridCinema()
        {
            var WhiteSmoke = Color.WhiteSmoke;
            var Gainsboro = Color.Gainsboro;
            Color pink = Color.Pink;
            Color paleGreen = Color.PaleGreen;
            bool flag = false;
            int n = 0;
            foreach (DataGridViewRow row in dataGridMapCinema.Rows)
            {
                foreach (DataGridViewCell cell in row.Cells)
                {
                    if (flag)
                        cell.Style.BackColor = WhiteSmoke;
                    else
                        cell.Style.BackColor = Gainsboro;
                    if (cell.ColumnIndex == 0)
                        cell.Style.Alignment = DataGridViewContentAlignment.MiddleLeft;
                    else
                        cell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
                }
                n++;
                if (n > 1)
                {
                    n = 0;
                    if (flag)
                        flag = false;
                    else
                        flag = true;
                }
            }
            // Conflict colouring is applied only when the first device reports cinema mode, so
            // not without a connected group.
            if (TCPnet.DeviceList.Count == 0 || !TCPnet.DeviceList[0].TData.CinemaMode)
                return;
            // Devices are looked up by key i, and row i * 2 + c is channel c of that device. When
            // DSelector / 2 equals j (1 to 4) and ASelector is above 1, columns j * 2 and j * 2 +
            // 1 turn green if SelectorCheck accepts the channel and pink otherwise. For example,
            // DSelector 6 gives j = 3 and colours columns 6 and 7.
            for (int i = 0; i < TCPnet.DeviceList.Count; i++)
            {
                TCPnet.Device dev = TCPnet.DeviceList[i];
                for (int c = 0; c < dev.CL.Count(); c++)
                {
                    TCPnet.Device.Channel chan = dev.CL[c];
                    int sel1 = dev.DSelector / 2;
                    int sel2 = dev.CL[c].ASelector;
                    int type = dev.CL[c].TypeN;
                    for (int j = 1; j <= 4; j++)
                    {
                        if (sel1 == j && sel2 > 1)
                        {
                            dataGridMapCinema[j * 2, i * 2 + c].Style.BackColor = ChannelTypes.SelectorCheck(chan) ? paleGreen : pink;
                            dataGridMapCinema[j * 2 + 1, i * 2 + c].Style.BackColor = ChannelTypes.SelectorCheck(chan) ? paleGreen : pink;
                        }
                    }
                }
            }
            // Device 0's amplifier mode selects a RoyalBlue column range for every row: 3 to 8 for
            // n40 and n80, and 1 to 4 for a40. For Unknown and other modes, the start of 1 and end
            // of 0 mean no column is painted. The blue is applied after the green and pink, so it
            // overrides them, and mute colouring comes last.
            for (int i = 0; i < dataGridMapCinema.Rows.Count; i++)
            {
                int fI = 1, lI = 0;
                switch (TCPnet.DeviceList[0].AmpMode)
                {
                    case TCPnet.AmpModeEnum.Unknown:
                        break;
                    case TCPnet.AmpModeEnum.n40:
                    case TCPnet.AmpModeEnum.n80:
                        fI = 3;
                        lI = 8;
                        break;
                    case TCPnet.AmpModeEnum.a40:
                        fI = 1;
                        lI = 4;
                        break;
                    default:
                        break;
                }
                for (int j = fI; j <= lI; j++)
                    dataGridMapCinema[j, i].Style.BackColor = Color.RoyalBlue;
            }
            ColoriseMute(dataGridMapCinema);
        }

        /// <summary>
        /// Uses the same paired banding as the cinema grid. Every cell is centred first, and then
        /// column 0 of each row is set back to left alignment.
        /// </summary>
        private void ColoriseGridCommon()
        {
            var WhiteSmoke = Color.WhiteSmoke;
            var Gainsboro = Color.Gainsboro;
            var pink = Color.Pink;
            var green = Color.PaleGreen;
            bool flag = false;
            int n = 0;
            foreach (DataGridViewRow row in dataGridMapCommon.Rows)
            {
                foreach (DataGridViewCell cell in row.Cells)
                {
                    if (flag)
                        cell.Style.BackColor = WhiteSmoke;
                    else
                        cell.Style.BackColor = Gainsboro;
                    cell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
                }
                n++;
                if (n > 1)
                {
                    n = 0;
                    if (flag)
                        flag = false;
                    else
                        flag = true;
                }
                dataGridMapCommon[0, row.Index].Style.Alignment = DataGridViewContentAlignment.MiddleLeft;
            }
            // pairNo comes from whichever channel has TypeN below 8 (channel 1 wins when both do),
            // doubled plus 2 to give a grid column. For example, PairNo 1 gives column 4, so
            // columns 4 and 5 are coloured on both of the device's rows. The check is skipped only
            // when both channels have TypeN 8 or 9.
            for (int i = 0; i < TCPnet.DeviceList.Count; i++)
            {
                TCPnet.Device dev = TCPnet.DeviceList[i];
                int pairNo = 0;
                if (dev.CL[0].TypeN < 8)
                    pairNo = dev.CL[0].PairNo * 2;
                if (dev.CL[1].TypeN < 8)
                    pairNo = dev.CL[1].PairNo * 2;
                pairNo = pairNo + 2;
                if (!(dev.CL[0].TypeN == 8 || dev.CL[0].TypeN == 9) || !(dev.CL[1].TypeN == 8 || dev.CL[1].TypeN == 9))
                {
                    // Green means the two channels share a pair number, or one channel has TypeN 0
                    // to 7 while the other is above 7. Otherwise the column is recomputed from the
                    // PairNo values in 0 to 3 and marked pink.
                    if ((dev.CL[0].PairNo == dev.CL[1].PairNo) || (0 <= dev.CL[0].TypeN && dev.CL[0].TypeN <= 7 && dev.CL[1].TypeN > 7) || (0 <= dev.CL[1].TypeN && dev.CL[1].TypeN <= 7 && dev.CL[0].TypeN > 7))
                    {
                        dataGridMapCommon[pairNo, i * 2].Style.BackColor = green;
                        dataGridMapCommon[pairNo + 1, i * 2].Style.BackColor = green;
                        dataGridMapCommon[pairNo, i * 2 + 1].Style.BackColor = green;
                        dataGridMapCommon[pairNo + 1, i * 2 + 1].Style.BackColor = green;
                    }
                    else
                    {
                        if (0 <= dev.CL[0].PairNo && dev.CL[0].PairNo <= 3)
                            pairNo = dev.CL[0].PairNo * 2;
                        if (0 <= dev.CL[1].PairNo && dev.CL[1].PairNo <= 3)
                            pairNo = dev.CL[1].PairNo * 2;
                        pairNo = pairNo + 2;
                        dataGridMapCommon[pairNo, i * 2].Style.BackColor = pink;
                        dataGridMapCommon[pairNo + 1, i * 2].Style.BackColor = pink;
                        dataGridMapCommon[pairNo, i * 2 + 1].Style.BackColor = pink;
                        dataGridMapCommon[pairNo + 1, i * 2 + 1].Style.BackColor = pink;
                    }
                }
                // Each channel's own column (TypeN + 2) turns yellow after the pair colouring, so
                // yellow overrides green or pink there.
                dataGridMapCommon[dev.CL[0].TypeN + 2, i * 2].Style.BackColor = Color.Yellow;
                dataGridMapCommon[dev.CL[1].TypeN + 2, i * 2 + 1].Style.BackColor = Color.Yellow;
            }
            // Same RoyalBlue ranges as the cinema grid, taken from device 0's amplifier mode and
            // painted over the earlier colours before mute colouring.
            for (int i = 0; i < dataGridMapCommon.Rows.Count; i++)
            {
                int fI = 1, lI = 0;
                switch (TCPnet.DeviceList[0].AmpMode)
                {
                    case TCPnet.AmpModeEnum.Unknown:
                        break;
                    case TCPnet.AmpModeEnum.n40:
                    case TCPnet.AmpModeEnum.n80:
                        fI = 3;
                        lI = 8;
                        break;
                    case TCPnet.AmpModeEnum.a40:
                        fI = 1;
                        lI = 4;
                        break;
                    default:
                        break;
                }
                for (int j = fI; j <= lI; j++)
                    dataGridMapCommon[j, i].Style.BackColor = Color.RoyalBlue;
            }
            ColoriseMute(dataGridMapCommon);
        }
    }
}
