/*
 * Drives the main window's section switching, connection setup, configuration copying, noise
 * generators, control macros, EQ clipboard and wizard preset listing, all as event handlers on one
 * partial form. Each ActivateX method follows the same pattern: it logs the action, usually stops
 * the test generator, tells Interface which section is active, highlights the section button and
 * selects the matching tab. Shared state sits mostly on the static Interface object (section, amp
 * type, IP, noise flags, cinema mode), which these handlers both read as guards and write as
 * results. The TCPnet and Progress helpers do the network work; long per-device loops run inside
 * Progress.Show and report percentages through the stage delegate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Cinema
{
    public partial class Form1 : Form
    {

        /// <summary>
        /// Enters the mapping section and turns on ChannelSourceSelection so channels can be
        /// dragged to pick a source. The grid and tab depend on Interface.CinemaMode, because
        /// cinema and common layouts use separate grids.
        /// </summary>
        private void ActivateMaping()
        {
            Log.Add("- user Maping");
            Generator.CheckOff();
            Interface.ActivateSection(Interface.Sections.Mapping);
            ButtonActivate(buttonMaping);
            Hint = "Drag channel to select source";
            Interface.ChannelSourceSelection = true;

            if (Interface.CinemaMode)
            {
                FillGridCinema();
                tabControl1.SelectTab("tabMapCinema");
            }
            else
            {
                FillGridCommon();
                tabControl1.SelectTab("tabMapCommon");
            }

        }

        #region Controll
        private void buttonControll_Click(object sender, EventArgs e)
        {
            ActivateControl();
        }

        /// <summary>
        /// Enters the Control section. The metric radio button is synced before the connection
        /// check, so it is updated even when no group is connected. Without a connection the method
        /// returns early: the controls are not shown, the hint keeps its old text and the tab is
        /// not changed.
        /// </summary>
        private void ActivateControl()
        {
            Log.Add("- user Control");
            Generator.CheckOff();
            Interface.ActivateSection(Interface.Sections.Control);
            ButtonActivate(buttonControl);
            radioButton1.Checked = (AppConfig.Data.SystemUnit == SystemUnits.Metric);
            if (!Interface.ConnectedToGroup) return;
            ShowControls();
            Hint = "";
            tabControl1.SelectTab("tabControl");
        }
        #endregion

        #region Equalizer
        private void buttonEQ_Click(object sender, EventArgs e)
        {
            ActivateEqualizer();
        }

        /// <summary>
        /// Enters the Equalizer section. Unlike most other sections it does not call
        /// Generator.CheckOff, so running noise keeps going, and ShowButtonNoise at the end shows
        /// its state on the buttons. In-gain values are reloaded first so the drawing reflects
        /// current amplifier gains.
        /// </summary>
        private void ActivateEqualizer()
        {
            Log.Add("- user Equalizer");
            UpdateInGain();
            textBoxEQ_GG.Text = "0";
            Interface.ActivateSection(Interface.Sections.Equaliser);
            ButtonActivate(buttonEQ);
            Hint = "Drag red marker to change EQ parameters.";
            DrawControll.Show = textBox3;
            // Hands every EQ editor control to DrawControll, which must happen before TypeList is
            // read and before TypeListBox_Changed runs.
            DrawControll.Init(panelEQ, listBoxEQchan, comboBox2, comboBox3, textBoxEQ_Type,textBoxEQ_F, textBoxEQ_G, textBoxEQ_GG, textBoxEQ_Q, textBoxEQ_Delay, checkBoxEQ_Inv, panel3, panel4, panel5, panel6, panel7, panel8);
            listBoxEQchan.Items.Clear();
            listBoxEQchan.Items.AddRange(DrawControll.TypeList.ToArray());
            // With no group connected yet the list is empty and nothing is selected.
            if (listBoxEQchan.Items.Count > 0) listBoxEQchan.SelectedIndex = 0;
            // Removing the handler before adding it keeps exactly one subscription, however many
            // times the section is re-entered.
            DrawControll.DrawControllEvent -= DrawControllEventHandler;
            DrawControll.DrawControllEvent += DrawControllEventHandler;
            tabControl1.SelectTab("tabEqualizer");
            // Called directly with null arguments to force the EQ view to load the currently
            // selected type without waiting for a user change.
            DrawControll.TypeListBox_Changed(null,null);
            ShowButtonNoise();
        }
        #endregion

        #region Update
        private void buttonUpdate_Click(object sender, EventArgs e)
        {
            ActivateUpdate();
        }

        /// <summary>
        /// Enters the Update section and clears the update grid, so rows from an earlier visit are
        /// not shown.
        /// </summary>
        private void ActivateUpdate()
        {
            Log.Add("- user Update");
            Generator.CheckOff();
            Interface.ActivateSection(Interface.Sections.Update);
            ButtonActivate(buttonUpdate);
            Hint = "";
            dataGridUpdate.Rows.Clear();
            tabControl1.SelectTab("tabUpdate");
        }
        #endregion

        private void buttonDebug_Click(object sender, EventArgs e)
        {
            ActivateDebug();
        }

        private void ActivateDebug()
        {
            Interface.ActivateSection(Interface.Sections.Debug);
            ButtonActivate(buttonDebug);
            tabControl1.SelectTab("tabDebug");
            Hint = "";
        }

        private void buttonTest_Click(object sender, EventArgs e)
        {
            ActivateTest();
        }

        private void ActivateTest()
        {
            Hint = "";
            Interface.ActivateSection(Interface.Sections.Test);
            ButtonActivate(buttonTest);
            tabControl1.SelectTab("tabTest");
        }

        /// <summary>
        /// Stops any running UDP device search when focus leaves the search tab.
        /// </summary>
        private void tabSearch_Validating(object sender, System.ComponentModel.CancelEventArgs e)
        {
            UDPnet.StopSearch();
        }



        #region Generators

        /// <summary>
        /// Toggles pink noise on every device. It is ignored while rotated channel noise is active,
        /// since the two modes share the generators. Turning off mutes all, stops every generator
        /// under a progress dialog, unmutes and resends the audio system settings. Turning on asks
        /// for confirmation, mutes all, sets the master volume macro to 70 and starts the
        /// generators. The flag flips only after the network work, and the other noise buttons and
        /// rotation-time radio buttons are disabled while this mode runs.
        /// </summary>
        private void buttonOneGroupNoise_Click(object sender, EventArgs e)
        {
            Log.Add("- user EQ-Noise-1Group");
            if (Interface.ChannelsNoise) return;
            if (Interface.OneGroupNoise)
            {
                TCPnet.MuteAll(true);
                Progress.Show(this, "Wait", Generator_Off);
                TCPnet.MuteAll(false);
                TCPnet.AudioSystemResend();
            }
            else
            {
                if (MessageBox.Show("Pink noise command switch on noise generator on all amplifiers and mute all channels at start. Do you want to continue?", "Warning!", MessageBoxButtons.YesNo) == DialogResult.No) return;
                TCPnet.MuteAll(true);
                TCPnet.MakroMasterVolume(70);
                Progress.Show(this, "Wait", Generator_On);
            }
            Interface.OneGroupNoise = !Interface.OneGroupNoise;
            ShowButtonNoise();
            DrawControll.ChannelSelected();
            buttonRNGroups.Enabled = !Interface.OneGroupNoise;
            buttonOneGroupNoise.Enabled = true;
            buttonRNChan.Enabled = !Interface.OneGroupNoise;
            radioButton3.Enabled = !Interface.OneGroupNoise;
            radioButton4.Enabled = !Interface.OneGroupNoise;
        }

        /// <summary>
        /// Repaints the three noise buttons from the Interface flags: pink with "Stop" while
        /// active, transparent with the start label otherwise.
        /// </summary>
        private void ShowButtonNoise()
        {
            buttonRNGroups.BackColor = Interface.GroupsNoise ? Color.Pink : Color.Transparent;
            buttonRNGroups.Text = Interface.GroupsNoise ? "Stop" : "All Group";
            buttonOneGroupNoise.BackColor = Interface.OneGroupNoise ? Color.Pink : Color.Transparent;
            buttonOneGroupNoise.Text = Interface.OneGroupNoise ? "Stop" : "1 Group";
            buttonRNChan.BackColor = Interface.ChannelsNoise ? Color.Pink : Color.Transparent;
            buttonRNChan.Text = Interface.ChannelsNoise ? "Stop" : "All Channels";
        }

        /// <summary>
        /// Progress worker that starts noise on each device in order, passing a fixed argument to
        /// NoiseOn. It reports one step before the loop, then after each device. With 4 devices it
        /// reports 25, then 25, 50, 75 and 100.
        /// </summary>
        private ExitStatus Generator_On(Progress.StageDelegate stageDelegate)
        {
            stageDelegate((int)(100f / TCPnet.DeviceList.Count));
            for (int i = 0; i < TCPnet.DeviceList.Count; i++)
            {
                TCPnet.DeviceList[i].Generator.NoiseOn(-13);
                stageDelegate((int)((i + 1) * 100f / TCPnet.DeviceList.Count));
            }
            return ExitStatus.Ok;
        }

        /// <summary>
        /// Progress worker that stops the generator on each device. Its progress steps match
        /// Generator_On.
        /// </summary>
        private ExitStatus Generator_Off(Progress.StageDelegate stageDelegate)
        {
            stageDelegate((int)(100f / TCPnet.DeviceList.Count));
            for (int i = 0; i < TCPnet.DeviceList.Count; i++)
            {
                TCPnet.DeviceList[i].Generator.Off();
                stageDelegate((int)((i + 1) * 100f / TCPnet.DeviceList.Count));
            }
            return ExitStatus.Ok;
        }
        #endregion

        #region Loading Data
        /// <summary>
        /// Starts a connection to the IP typed in the combo box. The IP moves to the top of the
        /// saved list. The flags for passport, source selection, group connection and PC connection
        /// are reset before any network call, so a failed attempt leaves the form in a disconnected
        /// state. If CheckAmpType cannot settle the amp type, ConnectToGroupIP is not called.
        /// </summary>
        private void buttonConnect_Click(object sender, EventArgs e)
        {
            Log.Add("- user Connect");
            time.Start();
            string ip = comboBoxIP.Text;
            Interface.IpListAddToTop(ip);
            Interface.ActivateSection(Interface.Sections.Load);
            Interface.PasportLoaded = false;
            Interface.ChannelSourceSelection = false;
            Interface.ConnectedToGroup = false;
            TCPnet.PCconOn = false;
            ButtonActivate(buttonRoom);
            ActivateTab(TabState.Group);
            tabControl1.SelectTab((int)MainTabs.tabRoom);

            Log.Add(" --- before ConnectToGroupIP " + time.Delta());
            if (!CheckAmpType(ip)) return;
            ConnectToGroupIP(ip, "");
            Log.Add(" --- after ConnectToGroupIP " + time.Delta());
        }

        /// <summary>
        /// Decides whether the amplifier at the IP is DC or TDC. If UDP discovery has no record of
        /// it, the method tries a TCP connect as DC, and if that fails, tries again as TDC. The amp
        /// type is set before each attempt, so the connect uses that type's settings. If both fail
        /// it returns false. A discovered device is classified by its trimmed, upper-cased
        /// EtherName with no TCP attempt here. Any other name returns false.
        /// </summary>
        private bool CheckAmpType(string ip)
        {
            UDPnet.Device ampUDPdevice = UDPnet.GetUdpDeviceByIp(ip);
            if (ampUDPdevice == null)
            {
                SetAmpType(AmpTypes.DC);
                Interface.ConnectionCancel = false;
                if (TCPnet.Connect(ip))
                {
                    Interface.AmpIp = ip;
                    Interface.AmpType = AmpTypes.DC;
                    SetInterfaceButtons(AmpTypes.DC);
                    return true;
                }
                else
                {
                    SetAmpType(AmpTypes.TDC);
                    Interface.ConnectionCancel = false;
                    if (TCPnet.Connect(ip))
                    {
                        Interface.AmpIp = ip;
                        Interface.AmpType = AmpTypes.TDC;
                        SetInterfaceButtons(AmpTypes.TDC);
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }

            if (ampUDPdevice.EtherName.Trim().ToUpper() == "MAG-DC")
            {
                Interface.AmpType = AmpTypes.DC;
                SetAmpType(AmpTypes.DC);
                return true;
            }
            
            if (ampUDPdevice.EtherName.Trim().ToUpper() == "MAG-TDC")
            {
                Interface.AmpType = AmpTypes.TDC;
                SetAmpType(AmpTypes.TDC);
                // For a TDC device found through discovery, the Room button is disabled.
                ButtonDisable(buttonRoom);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Keeps TCPnet and Firmware on the same amp type. Callers switch both together through
        /// this method.
        /// </summary>
        private void SetAmpType(AmpTypes type)
        {
            TCPnet.SetAmpType(type);
            Firmware.SetAmpType(type);
        }

        /// <summary>
        /// Refills the IP combo box from Interface.IpList and selects the first entry if there is
        /// one.
        /// </summary>
        private void IpListUpdate()
        {
            comboBoxIP.Items.Clear();
            comboBoxIP.Items.AddRange(Interface.IpList.ToArray());
            if (comboBoxIP.Items.Count > 0)
                comboBoxIP.SelectedIndex = 0;
        }

        #endregion

        #region Configuration
        private void buttonConfig_Click(object sender, EventArgs e)
        {
            ActivateConfig(false);
        }

        /// <summary>
        /// Opens the configuration section, or reloads it when reload is true. Nothing happens
        /// while data is being read. The selection labels are cleared even when the section is
        /// already active and the method returns early. A full activation reloads AmpConfig from
        /// the amplifiers, clears FileConfig and redraws both trees. Only the file tree allows
        /// replacing, and both copy buttons start disabled until nodes are selected.
        /// </summary>
        private void ActivateConfig(bool reload)
        {
            Log.Add("- user Configuration-Reload");
            if (Interface.ReadingData) return;

            Generator.CheckOff();
            Hint = "";
            label17.Text = "";
            label70.Text = "";
            label30.Text = "";
            label71.Text = "";
            if (Interface.Section == Interface.Sections.Configuration && !reload)
                return;
            toolStripStatusLabel2.Text = "Cinema " + (Interface.CinemaMode ? "On" : "Off");
            Interface.ActivateSection(Interface.Sections.Configuration);
            ButtonActivate(buttonConfig);
            tabControl1.SelectTab("tabConfig");
            AmpConfig.Name = "AmpConfig";
            AmpConfig.LoadFromAmps();
            AmpConfig.CanReplace = false;
            AmpConfig.ShowInTreeview(treeViewAmpConfig);
            FileConfig.Name = "FileConfig";
            FileConfig.Clear();
            FileConfig.CanReplace = true;
            FileConfig.ShowInTreeview(treeViewFileConfig);
            button16.Enabled = false;
            button17.Enabled = false;
            textBox6.Text = "";
            label30.Text = "***";
            label17.Text = "***";
            UpdateInGain();
        }

        /// <summary>
        /// Reloads the input gain of every channel on every connected device.
        /// </summary>
        private void UpdateInGain()
        {
            foreach (TCPnet.Device td in TCPnet.DeviceList.Values)
            {
                foreach (TCPnet.Device.Channel c in td.CL)
                    c.InGain.Load();
            }
        }

        /// <summary>
        /// Clears the file-side configuration and re-evaluates the copy buttons, because the file
        /// tree selection is now stale.
        /// </summary>
        private void button18_Click(object sender, EventArgs e)
        {
            Log.Add("- user Configuration-Clear");
            FileConfig.Clear();
            textBox6.Text = "";
            label30.Text = "***";
            EnableCopyButtons();
        }

        /// <summary>
        /// Copies the selected amp node onto the selected file node. The null check covers only the
        /// amp tree. EnableCopyButtons is what keeps this button off when the file side has no
        /// valid target.
        /// </summary>
        private void button17_Click(object sender, EventArgs e)
        {
            if (treeViewAmpConfig.SelectedNode == null)
                return;
            AmpConfig.Copy(AmpSelectedNode, FileSelectedNode);
        }

        /// <summary>
        /// Copies in the opposite direction, from the file node onto the amp node.
        /// </summary>
        private void button16_Click(object sender, EventArgs e)
        {
            if (treeViewFileConfig.SelectedNode == null)
                return;
            AmpConfig.Copy(FileSelectedNode, AmpSelectedNode);
        }

        /// <summary>
        /// Removes the IP shown in the combo box from both the saved list and the combo box, then
        /// selects the first remaining entry.
        /// </summary>
        private void button21_Click(object sender, EventArgs e)
        {
            string ip = comboBoxIP.Text;
            Interface.IpListDelete(ip);
            comboBoxIP.Items.Remove(ip);
            if (comboBoxIP.Items.Count > 0)
                comboBoxIP.SelectedIndex = 0;
        }

        private void ShowIpList()
        {
            comboBoxIP.Items.Clear();
            comboBoxIP.Items.AddRange(Interface.IpList.ToArray());
            if (comboBoxIP.Items.Count > 0)
                comboBoxIP.SelectedIndex = 0;
        }

        private void button25_Click(object sender, EventArgs e)
        {
            ActivateConfig(true);
        }

        /// <summary>
        /// Applies the file configuration to the amplifiers inside a progress dialog. It then
        /// renames each device's Alias to its first channel's AmpName, so every device must have at
        /// least one channel. Finally it rebuilds the status label from Interface.CinemaMode.
        /// </summary>
        private void button20_Click(object sender, EventArgs e)
        {
            Log.Add("- user Configuration-Apply");
            Progress.Show(this, "Applying configuration", AmpConfig.Apply);
            foreach (TCPnet.Device td in TCPnet.DeviceList.Values)
                td.Alias = td.CL[0].AmpName;
            toolStripStatusLabel2.Text = "Cinema " + (Interface.CinemaMode ? "On" : "Off");
        }

        /// <summary>
        /// Clears the old highlight path first, so only the new selection's ancestors stay green.
        /// </summary>
        private void treeViewAmpConfig_AfterSelect(object sender, TreeViewEventArgs e)
        {
            ClearTreeColors(treeViewAmpConfig);
            AmpSelectedNode = TreeSetSelection(treeViewAmpConfig, AmpSelectedNode);
            if (AmpSelectedNode == null) return;
            EnableCopyButtons();
        }

        private void ClearTreeColors(TreeView tree)
        {
            foreach (TreeNode node in tree.Nodes)
                ClearNodeColors(node);
        }

        /// <summary>
        /// Recursively resets the background of a node and all its descendants to white.
        /// </summary>
        private void ClearNodeColors(TreeNode node)
        {
            node.BackColor = Color.White;
            foreach (TreeNode n in node.Nodes)
                ClearNodeColors(n);
        }

        private void treeViewFileConfig_AfterSelect(object sender, TreeViewEventArgs e)
        {
            ClearTreeColors(treeViewFileConfig);
            FileSelectedNode = TreeSetSelection(treeViewFileConfig, FileSelectedNode);
            if (FileSelectedNode == null)
            {
                label30.Text = "***";
                return;
            }
            EnableCopyButtons();
        }

        /// <summary>
        /// Rules for the two copy buttons. With one side unselected, each button depends only on
        /// its own target node: button16 writes into the amp node and button17 into the file node.
        /// With both selected, copying is allowed only between nodes at the same tree level.
        /// Finally, a tree holding one node or fewer (counting all subtrees) disables the button
        /// that copies out of it.
        /// </summary>
        private void EnableCopyButtons()
        {
            if (AmpSelectedNode == null || FileSelectedNode == null)
            {
                button16.Enabled = AmpSelectedNode == null ? false : true;
                button17.Enabled = FileSelectedNode == null ? false : true;
            }
            else if (AmpSelectedNode.Level == FileSelectedNode.Level)
            {
                button16.Enabled = true;
                button17.Enabled = true;
            }
            else
            {
                button16.Enabled = false;
                button17.Enabled = false;
            }
            if (treeViewAmpConfig.GetNodeCount(true) <= 1)
                button17.Enabled = false;
            if (treeViewFileConfig.GetNodeCount(true) <= 1)
                button16.Enabled = false;
        }
        /// <summary>
        /// returns selected node with color highLight
        /// and current selected node
        /// </summary>
        /// <param name="tree"></param>
        /// <returns></returns>
        private TreeNode TreeSetSelection(TreeView tree, TreeNode selectedNode)
        {
            // Walks from the selected node up to the root. Ancestors at level 0 to 2 turn green,
            // and the level 1 and level 2 texts go into the tree's pair of labels. For example,
            // selecting a level 3 node sets the level 2 label from its parent and the level 1
            // label from the grandparent, and highlights the root. Selecting a root writes the
            // root text into the level 1 label. A node with a null Tag is highlighted but not
            // adopted, so the previous selection is returned unchanged. This requires
            // tree.SelectedNode to be non-null.
            label17.Text = "";
            label70.Text = "";
            label30.Text = "";
            label71.Text = "";
            // 1 means the amp tree and 2 means the file tree. The number picks which labels
            // receive the path texts.
            int treeN = tree == treeViewAmpConfig ? 1 : 2;
            for (TreeNode node = tree.SelectedNode; node != null; node = node.Parent)
            {
                if (node.Level < 3)
                {
                    node.BackColor = Color.LightGreen;
                    if (treeN == 1)
                    {
                        if (tree.SelectedNode.Level == 0) label17.Text = node.Text;
                        if (node.Level == 1) label17.Text = node.Text;
                        if (node.Level == 2) label70.Text = node.Text;
                    }
                    if (treeN == 2)
                    {
                        if (tree.SelectedNode.Level == 0) label30.Text = node.Text;
                        if (node.Level == 1) label30.Text = node.Text;
                        if (node.Level == 2) label71.Text = node.Text;
                    }
                }
            }
            if (tree.SelectedNode.Tag != null)
            {
                if (selectedNode != null) selectedNode.ForeColor = Color.Black;
                tree.SelectedNode.ForeColor = Color.Black;
                selectedNode = tree.SelectedNode;
            }
            return selectedNode;
        }

        #endregion

        #region Control

        /// <summary>
        /// Each audio-system button below sends its mode macro only in cinema mode, then refreshes
        /// the controls either way.
        /// </summary>
        private void buttonA20_Click(object sender, EventArgs e)
        {
            Log.Add("- user Control-AudioSystem-A20");
            if (CinemaOn()) TCPnet.MakroAudioMode(TCPnet.AmpModeEnumStr.a20);
            ShowControls();
        }

        private void buttonA21_Click(object sender, EventArgs e)
        {
            Log.Add("- user Control-AudioSystem-A21");
            if (CinemaOn()) TCPnet.MakroAudioMode(TCPnet.AmpModeEnumStr.a21);
            ShowControls();
        }

        private void buttonA40_Click(object sender, EventArgs e)
        {
            Log.Add("- user Control-AudioSystem-A40");
            if (CinemaOn()) TCPnet.MakroAudioMode(TCPnet.AmpModeEnumStr.a40);
            ShowControls();
        }

        private void buttonA51_Click(object sender, EventArgs e)
        {
            Log.Add("- user Control-AudioSystem-A51");
            if (CinemaOn()) TCPnet.MakroAudioMode(TCPnet.AmpModeEnumStr.a51);
            ShowControls();
        }

        private void buttonA71_Click(object sender, EventArgs e)
        {
            Log.Add("- user Control-AudioSystem-A71");
            if (CinemaOn()) TCPnet.MakroAudioMode(TCPnet.AmpModeEnumStr.a71);
            ShowControls();
        }

        private void buttonD20_Click(object sender, EventArgs e)
        {
            Log.Add("- user Control-AudioSystem-D20");
            if (CinemaOn()) TCPnet.MakroAudioMode(TCPnet.AmpModeEnumStr.d20);
            ShowControls();
        }

        private void buttonD21_Click(object sender, EventArgs e)
        {
            Log.Add("- user Control-AudioSystem-D21");
            if (CinemaOn()) TCPnet.MakroAudioMode(TCPnet.AmpModeEnumStr.d21);
            ShowControls();
        }

        private void buttonD40_Click(object sender, EventArgs e)
        {
            Log.Add("- user Control-AudioSystem-D40");
            if (CinemaOn()) TCPnet.MakroAudioMode(TCPnet.AmpModeEnumStr.d40);
            ShowControls();
        }

        private void buttonD51_Click(object sender, EventArgs e)
        {
            Log.Add("- user Control-AudioSystem-D51");
            if (CinemaOn()) TCPnet.MakroAudioMode(TCPnet.AmpModeEnumStr.d51);
            ShowControls();
        }

        private void buttonD71_Click(object sender, EventArgs e)
        {
            Log.Add("- user Control-AudioSystem-D71");
            if (CinemaOn()) TCPnet.MakroAudioMode(TCPnet.AmpModeEnumStr.d71);
            ShowControls();
        }

        /// <summary>
        /// Guard for the audio-system buttons: returns true in cinema mode, otherwise warns and
        /// returns false.
        /// </summary>
        private bool CinemaOn()
        {
            if (Interface.CinemaMode) return true;
            MessageBox.Show("System is not in CinemaMode. Command ignored.", "Warning");
            return false;
        }
        
        /// <summary>
        /// Switches cinema mode on, refreshes the controls, and reminds the user to choose an audio
        /// system so the channel inputs change.
        /// </summary>
        private void button37_Click(object sender, EventArgs e)
        {
            Log.Add("- user Control-CinemaOn");
            TCPnet.MakroCinemaMode(true);
            ShowControls();
            MessageBox.Show("After turning ON the CinemaMode, you need to configure the AudioSystem to change channels input!", "Warning!");
        }

        /// <summary>
        /// Switches cinema mode off and refreshes the controls.
        /// </summary>
        private void button38_Click(object sender, EventArgs e)
        {
            Log.Add("- user Control-CinemaOff");
            TCPnet.MakroCinemaMode(false);
            ShowControls();
        }

        #endregion

        private void button40_Click(object sender, EventArgs e)
        {
            Progress.Show(this, "Wait", Count);
        }

        /// <summary>
        /// Progress worker that counts 0 to 99 with a 20 ms pause per step, so it runs for about 2
        /// seconds.
        /// </summary>
        private ExitStatus Count(Progress.StageDelegate stageDelegate)
        {
            for (int i = 0; i < 100; i++)
            {
                stageDelegate(i);
                Thread.Sleep(20);
            }
            return ExitStatus.Ok;
        }

        /// <summary>
        /// Picks a discovered device from the search grid. The IP becomes the current and top saved
        /// address, and the device is looked up by MAC. The interface buttons are then set from its
        /// EtherName. If the MAC is not found, the method stops after saving the IP.
        /// </summary>
        private void dataGridView1_Click(object sender, EventArgs e)
        {
            if (dataGridView1.Rows.Count > 0)
            {
                // Grid columns are MAC in 0, IP in 1 and port in 2. The row comes from the first
                // selected cell.
                string macAdr = dataGridView1[0, dataGridView1.SelectedCells[0].RowIndex].Value.ToString();
                string ip = dataGridView1[1, dataGridView1.SelectedCells[0].RowIndex].Value.ToString();
                string port = dataGridView1[2, dataGridView1.SelectedCells[0].RowIndex].Value.ToString();
                Interface.IpListAddToTop(ip);
                Interface.AmpIp = ip;
                ShowIpList();
                Interface.UdpDev = UDPnet.GetDeviceByMac(macAdr);
                if (Interface.UdpDev == null)
                    return;
                if (Interface.UdpDev.EtherName.Trim().ToUpper() == "MAG-DC")
                {
                    SetInterfaceButtons(AmpTypes.DC);
                }
                if (Interface.UdpDev.EtherName.Trim().ToUpper() == "MAG-TDC")
                {
                    SetInterfaceButtons(AmpTypes.TDC);
                }
            }
        }

        /// <summary>
        /// Sets which section buttons are visible for the amp type, and sets TCPnet's type to
        /// match. DC shows every button but leaves Room disabled. TDC hides everything except
        /// Connect and Update and leaves those two enabled. Any other value changes nothing.
        /// </summary>
        private void SetInterfaceButtons(AmpTypes types)
        {
            if(types == AmpTypes.DC)
            {
                buttonRoom.Show();
                buttonRoom.Enabled = false;
                buttonMaping.Show();
                buttonMaping.Enabled = true;
                buttonControl.Show();
                buttonControl.Enabled = true;
                buttonEQ.Show();
                buttonEQ.Enabled = true;
                buttonUpdate.Show();
                buttonUpdate.Enabled = true;
                buttonConfig.Show();
                buttonConfig.Enabled = true;
                buttonConnect.Show();
                buttonConnect.Enabled = true;
                buttonDeviceIP.Show();
                buttonDeviceIP.Enabled = true;
                TCPnet.SetAmpType(AmpTypes.DC);
            }
            if (types == AmpTypes.TDC)
            {
                buttonEQ.Hide();
                buttonRoom.Hide();
                buttonMaping.Hide();
                buttonControl.Hide();
                buttonConfig.Hide();
                buttonDeviceIP.Hide();
                buttonConnect.Enabled = true;
                buttonUpdate.Enabled = true;
                TCPnet.SetAmpType(AmpTypes.TDC);
            }
        }


        /// <summary>
        /// Mutes every channel without touching the generators.
        /// </summary>
        private void button42_Click(object sender, EventArgs e)
        {
            Log.Add("- user EQ-RotNoise-MuteAll");
            TCPnet.MuteAll(true);
        }

        /// <summary>
        /// Toggles rotated noise across all channels. It is ignored while one-group noise runs, and
        /// it asks for confirmation only when starting. The flag flips before Generator.RNChannels
        /// is called, so the call receives the new on or off state along with the current rotation
        /// time. While it runs, the other noise buttons and the rotation-time choice are locked.
        /// </summary>
        private void buttonRNChan_Click(object sender, EventArgs e)
        {
            Log.Add("- user EQ-RotNoise-AllChannels");
            if (Interface.OneGroupNoise) return;
            if (!Interface.ChannelsNoise)
            {
                if (MessageBox.Show("Rotated noise command switch on noise generator on all amplifiers and mute all channels at start. Do you want to continue?", "Warning!", MessageBoxButtons.YesNo) == DialogResult.No) return;
            }
            Interface.ChannelsNoise = !Interface.ChannelsNoise;
            Generator.RNChannels(this, Interface.ChannelsNoise, RotNoiseTime);
            ShowButtonNoise();

            buttonRNGroups.Enabled = !Interface.ChannelsNoise;
            buttonOneGroupNoise.Enabled = !Interface.ChannelsNoise;
            buttonRNChan.Enabled = true;

            radioButton3.Enabled = !Interface.ChannelsNoise;
            radioButton4.Enabled = !Interface.ChannelsNoise;
        }

        /// <summary>
        /// Sets the rotation time given to Generator.RNChannels. This value is logged as 1 s and
        /// the next handler's as 3 s.
        /// </summary>
        private void radioButton3_CheckedChanged(object sender, EventArgs e)
        {
            Log.Add("- user EQ-RotNoise-1s");
            RotNoiseTime = 1000;
        }

        private void radioButton4_CheckedChanged(object sender, EventArgs e)
        {
            Log.Add("- user EQ-RotNoise-3s");
            RotNoiseTime = 3000;
        }

        /// <summary>
        /// Shows the channel gain dialog for the EQ group currently selected. Interface.ActiveForm
        /// points at the dialog only while it is open modally.
        /// </summary>
        private void button13_Click_1(object sender, EventArgs e)
        {
            EQchannelGain.GroupTypeN = ChannelTypes.TypeN(DrawControll.ChGroupName);
            Interface.ActiveForm = EQchannelGain;
            EQchannelGain.ShowDialog();
            Interface.ActiveForm = null;
        }

        /// <summary>
        /// Each device takes two rows in the mapping grid, so row / 2 gives its index. For example,
        /// row 5 edits device 2. Only the first two columns react. The grid is refilled after the
        /// edit so it shows the changed device.
        /// </summary>
        private void dataGridMapCinema_DoubleClick(object sender, EventArgs e)
        {
            // A grid with no rows (none filled yet) has no current row.
            if (dataGridMapCinema.CurrentRow == null) return;
            int row = dataGridMapCinema.CurrentRow.Index;
            int col = dataGridMapCinema.CurrentCell.ColumnIndex;
            if (Interface.ReadingData) return;

            if (col > 1) return;

            int index = row / 2;
            EditDevice(index);
            FillGridCinema();
        }


        /// <summary>
        /// Stores the comment text into the file configuration when the text box loses focus.
        /// </summary>
        private void textBoxComent_Validating(object sender, System.ComponentModel.CancelEventArgs e)
        {
            FileConfig.Coment = textBoxComent.Text;
        }

        /// <summary>
        /// Same two-rows-per-device rule as the cinema grid, applied to the common mapping grid.
        /// </summary>
        private void dataGridMapCommon_DoubleClick(object sender, EventArgs e)
        {
            if (dataGridMapCommon.CurrentRow == null) return;
            int row = dataGridMapCommon.CurrentRow.Index;
            int col = dataGridMapCommon.CurrentCell.ColumnIndex;
            if (Interface.ReadingData) return;

            if (col > 1) return;

            int index = row / 2;
            EditDevice(index);
            FillGridCommon();
        }

        /// <summary>
        /// Takes a snapshot of the drawn EQ data and its frequencies into Interface, where the
        /// paste button reads it later.
        /// </summary>
        private void buttonEQcopy_Click(object sender, EventArgs e)
        {
            Interface.EQdataF = new EQdataF(Draw.Data(), Draw.Fs());
        }

        private void buttonEQpaste_Click(object sender, EventArgs e)
        {
            SetEQdata(Interface.EQdataF);
        }

        /// <summary>
        /// Resets every selected channel to zero EQ data, with all six frequency values set to
        /// 1000.
        /// </summary>
        private void buttonEQreset_Click(object sender, EventArgs e)
        {
            SetEQdata(new EQdataF(Equalizer.ZeroData, new float[] { 1000, 1000, 1000, 1000, 1000, 1000 }));
        }

        /// <summary>
        /// Writes the given EQ data and frequencies into each channel in DrawControll.ChList and
        /// sends each one to its device over TCP. It then redraws the selected channel so the view
        /// matches what was sent.
        /// </summary>
        private void SetEQdata(EQdataF dataF)
        {
            foreach (EQParam p in DrawControll.ChList)
            {
                p.Chan.EQ.Data(dataF.Data);
                p.Chan.EQ.Fs(dataF.Fs);
                TCPnet.WriteEQ(p.Device, p.Chan.Id);
            }
            DrawControll.ChannelSelected();
        }

        /// <summary>
        /// Clears the on-screen list and the UDP, general and firmware logs.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            listBox1.Items.Clear();
            UDPnet.UDPLog.Clear();
            Log.Clear();
            Firmware.Log.Clear();
        }

        #region Wizard
        private void buttonWizard_Click(object sender, EventArgs e)
        {
            Wizard();
        }

        /// <summary>
        /// Opens the wizard on its hall step and fills the amplifier list.
        /// </summary>
        private void Wizard()
        {
            Log.Add("- user Wizard");
            Hint = "";
            Interface.ActivateSection(Interface.Sections.Wizard);
            ButtonActivate(buttonWizard);
            WizardButtonActivate(buttonWHall);
            tabControl1.SelectTab(tabWizard);
            WizardHall();
            ShowWampList();
        }

        /// <summary>
        /// Show Wamp list in Wizard
        /// </summary>
        private void ShowWampList()
        {
            // Splits the list string on single spaces. Repeated spaces would add empty items.
            listBoxWampList.Items.Clear();
            string[] l = WampList.Split(' ');
            listBoxWampList.Items.AddRange(l);
        }

        /// <summary>
        /// Fills the preset grid for one drawing entity, with a header showing its 1-based id and
        /// model. Missing speaker models are shown as blank text. Rows whose text contains
        /// "CONFLICT" in any case are colored.
        /// </summary>
        private void ShowPresetList(Drawing.Entity entity)
        {
            labelEntity.Text = string.Format("{0}-{1}", entity.Id + 1, entity.Model);
            List<string> list = new List<string>();
            string speaker = "";
            switch (entity.Type)
            {
                case Drawing.ObjectTypes.Amplifier:
                    {

                        list.Add("--- Out ---");
                        // Amplifier outputs. A disabled port is read as the first of a bridged
                        // pair: its speaker comes from Bridges[i / 2], it is listed as a range,
                        // and the partner port is skipped. For example, with port index 2
                        // disabled, the row "(3-4) - model" uses Bridges[1] and index 3 is not
                        // listed.
                        for (int i = 0; i < entity.Ports.Count; i++)
                        {
                            Drawing.Port p = entity.Ports[i];
                            if (p.Enable)
                            {
                                speaker = p.SpeakerModel == null ? "" : p.SpeakerModel;
                                list.Add(string.Format("{0} - {1}", i + 1, speaker));
                            }
                            else // bridge
                            {
                                speaker = entity.Bridges[i / 2].Port.SpeakerModel == null ? "" : entity.Bridges[i / 2].Port.SpeakerModel;
                                list.Add(string.Format("({0}-{1}) - {2}", i + 1, i + 2, speaker));
                                i++;
                            }
                        }
                    }
                    break;
                case Drawing.ObjectTypes.Connector:
                    {
                        // Connector: port 0 is the single input, and the remaining ports are
                        // outputs numbered from 2.
                        list.Add("--- In ---");
                        speaker = entity.Ports[0].SpeakerModel == null ? "" : entity.Ports[0].SpeakerModel;
                        list.Add("1 - " + speaker);
                        
                        list.Add("--- Out ---");
                        for (int i = 1; i < entity.Ports.Count; i++)
                        {
                            Drawing.Port p = entity.Ports[i];
                            speaker = p.SpeakerModel == null ? "" : p.SpeakerModel;
                            list.Add(string.Format("{0} - {1}", i + 1, speaker));
                        }
                    }
                    break;
                case Drawing.ObjectTypes.Group:
                    {
                        // Group: every port is listed as an input, numbered from 1 in the order
                        // Ports() returns.
                        list.Add("--- In ---");
                        Drawing.Group group = (Drawing.Group)entity;
                        int count = 1;
                        foreach (Drawing.Port p in group.Ports())
                        {
                            speaker = p.SpeakerModel == null ? "" : p.SpeakerModel;
                            list.Add(string.Format("{0} - {1}", count, speaker));count++;
                        }
                    }
                    break;
            }

            dataGridEntityPresets.Rows.Clear();
            // One object array is reused for every row, since Rows.Add takes the values at the
            // time of the call.
            object[] o = new object[1];
            foreach (string s in list)
            {
                o[0] = s;
                dataGridEntityPresets.Rows.Add(o);
                if(s.ToUpper().Contains("CONFLICT"))
                {
                    dataGridEntityPresets[0, dataGridEntityPresets.Rows.Count -1].Style.BackColor = PresetConflictColor;
                }
            }
        }

        #endregion

        private void button15_Click(object sender, EventArgs e)
        {
            LoadData();
        }

        /// <summary>
        /// Fills listView1 with three fixed rows. The image list holds two pictures loaded from
        /// images/ relative to the working directory, plus a blank white 30×30 bitmap. ImageIndex i
        /// therefore gives the third row the blank image.
        /// </summary>
        private void LoadData()
        {
            listView1.Items.Clear();
            ImageList il = new ImageList();
            il.ImageSize = new Size(30, 30);
            il.Images.Add(new Bitmap("images/1.jpg"));
            il.Images.Add(new Bitmap("images/2.jpg"));
            Bitmap bmp = new Bitmap(30, 30);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
            }
            il.Images.Add(bmp);
            listView1.SmallImageList = il;

            string[] names = { "Иван", "Николай", "Егор" };
            string[] surnames = { "Иванов", "Николаев", "Егоров" };
            for (int i = 0; i < names.Length; i++)
            {
                ListViewItem item = new ListViewItem(new string[] { "", names[i], surnames[i] });
                item.ImageIndex = i;
                listView1.Items.Add(item);
            }
        }

        /// <summary>
        /// Builds a context menu item with the given name, tag and click handler.
        /// </summary>
        private ToolStripMenuItem CreateMenuItem(string name, string text, object tag, EventHandler eventHandler)
        {
            var o = new ToolStripMenuItem(text);
            o.Name = name;
            o.Tag = tag;
            o.Click += eventHandler;
            return o;
        }

        /// <summary>
        /// Builds a new three-item context menu on each click and attaches it to panel2, replacing
        /// any earlier one.
        /// </summary>
        private void button21_Click_1(object sender, EventArgs e)
        {
            contextMenu1 = new ContextMenuStrip();
            contextMenu1.Items.Add(CreateMenuItem("MenuItem1", "SINGLE", 1, new EventHandler(MenuItem1_Click)));
            contextMenu1.Items.Add(CreateMenuItem("MenuItem2", "BIAMP", 2, new EventHandler(MenuItem2_Click)));
            contextMenu1.Items.Add(CreateMenuItem("MenuItem3", "TRIAMP", 1, new EventHandler(MenuItem3_Click)));
            panel2.ContextMenuStrip = contextMenu1;
        }

        /// <summary>
        /// Resizes panel2 to the image's size and shows that image stretched as its background.
        /// </summary>
        private void MenuItem1_Click(object sender, EventArgs e)
        {
            panel2.BackColor = Color.LightSeaGreen;
            Image img = Image.FromFile("images/1.jpg");
            panel2.Size = img.Size;
            panel2.BackgroundImage = Image.FromFile("images/1.jpg");
            panel2.BackgroundImageLayout = ImageLayout.Stretch;
        }
    }
}
