/*
 * Runs the event handlers of a Windows Forms window that controls networked amplifiers and walks
 * the user through a multi-step setup wizard for a cinema sound system. One group of handlers lets
 * the user zoom and drag a picture inside a host panel. A second, click-and-drag panel works out a
 * distance and delay for each speaker and writes the delays into the matching channels of the
 * devices in TCPnet.DeviceList when the mouse is released. The wizard handlers switch tabs of
 * tabControlWizard and rebuild grids from Interface.Project: hall parameters, the active group's
 * speakers, and real devices compared with the drawing's virtual amplifiers. Cascading combo boxes
 * narrow the preset filter from type to model to impedance to connection, and each stage clears
 * the stages after it.
 */
using SydaLix;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
namespace Cinema
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Shows picture 2 in panel2, loaded from a path relative to the working directory;
        /// MenuItem3 below differs only in colour and file.
        /// </summary>
        private void MenuItem2_Click(object sender, EventArgs e)
        {
            this.panel2.BackColor = Color.LightPink;
            this.panel2.BackgroundImage = Image.FromFile("images/2.jpg");
            this.panel2.BackgroundImageLayout = ImageLayout.Zoom;
        }
        private void MenuItem3_Click(object sender, EventArgs e)
        {
            this.panel2.BackColor = Color.LightSkyBlue;
            this.panel2.BackgroundImage = Image.FromFile("images/3.jpg");
            this.panel2.BackgroundImageLayout = ImageLayout.Zoom;
        }
        /// <summary>
        /// Zooms panel2 by 1.2 while keeping the point of panel2 under panel1's centre fixed. Its
        /// position relative to panel2's size is taken before resizing and reapplied after.
        /// Example: panel1 width 400, panel2 Left -100, width 600 gives distance 300 and relDis
        /// 0.5. The new width is 720, so distance becomes 360 and Left becomes 200 - 360 = -160,
        /// leaving the same mid-point under the centre.
        /// </summary>
        private void button44_Click(object sender, EventArgs e)
        {
            var distance = this.panel1.Width / 2 - this.panel2.Left;
            var relDis = ((float) distance / (float) this.panel2.Width);
            var distance1 = this.panel1.Height / 2 - this.panel2.Top;
            var relDis1 = ((float) distance1 / (float) this.panel2.Height);
            this.panel2.Size = new Size((int) (this.panel2.Size.Width * 1.2f), (int) (this.panel2.Size.Height * 1.2f));
            distance = (int) (this.panel2.Width * relDis);
            this.panel2.Left = this.panel1.Width / 2 - distance;
            distance1 = (int) (this.panel2.Height * relDis1);
            this.panel2.Top = this.panel1.Height / 2 - distance1;
        }
        /// <summary>
        /// Zooms out by 1.2 about panel1's centre, the inverse of button44. The 10-pixel guards
        /// stop shrinking before the size reaches zero, which keeps the divisions below away from a
        /// zero width or height. Example: width 600 becomes 500.
        /// </summary>
        private void button45_Click(object sender, EventArgs e)
        {
            if (this.panel2.Size.Width < 10) return;
            if (this.panel2.Size.Height < 10) return;
            var distance = this.panel1.Width / 2 - this.panel2.Left;
            var relDis = ((float) distance / (float) this.panel2.Width);
            var distance1 = this.panel1.Height / 2 - this.panel2.Top;
            var relDis1 = ((float) distance1 / (float) this.panel2.Height);
            this.panel2.Size = new Size((int) (this.panel2.Size.Width / 1.2f), (int) (this.panel2.Size.Height / 1.2f));
            distance = (int) (this.panel2.Width * relDis);
            this.panel2.Left = this.panel1.Width / 2 - distance;
            distance1 = (int) (this.panel2.Height * relDis1);
            this.panel2.Top = this.panel1.Height / 2 - distance1;
        }
        /// <summary>
        /// Stores the grab point in panel2's own coordinates. MouseMove receives coordinates
        /// relative to the moving panel, so adding e minus mPos keeps that grab point under the
        /// cursor.
        /// </summary>
        private void panel2_MouseDown(object sender, MouseEventArgs e)
        {
            this.panel2IsMouseDown = true;
            this.mPos = e.Location;
        }
        private void panel2_MouseUp(object sender, MouseEventArgs e)
        {
            this.panel2IsMouseDown = false;
        }
        private void panel2_MouseMove(object sender, MouseEventArgs e)
        {
            if (!this.panel2IsMouseDown) return;
            this.panel2.Location = new Point(this.panel2.Location.X + e.X - this.mPos.X,
                this.panel2.Location.Y + e.Y - this.mPos.Y);
        }
        /// <summary>
        /// Toggles rotated noise over all groups. It does nothing while channel noise or
        /// single-group noise is running, so only one noise mode is active at a time. Confirmation
        /// is asked only when switching on, because the flag is already true when switching off.
        /// </summary>
        private void buttonRNGroups_Click(object sender, EventArgs e)
        {
            Log.Add("- user EQ-RotNoise-AllGroups");
            if (Interface.ChannelsNoise)
                return;
            if (Interface.OneGroupNoise)
                return;
            if (!Interface.GroupsNoise &&
                MessageBox.Show(
                        "Rotated noise command switch on noise generator on all amplifiers and mute all channels at start. Do you want to continue?",
                        "Warning!", MessageBoxButtons.YesNo) == DialogResult.No)
                return;
            // The flag is flipped before Generator.RNGroups is called, so the generator receives
            // the new on/off state. The other noise controls stay disabled for as long as group
            // noise runs.
            Interface.GroupsNoise = !Interface.GroupsNoise;
            Generator.RNGroups(DrawControll.GroupList(), this, Interface.GroupsNoise, this.RotNoiseTime);
            this.ShowButtonNoise();
            this.buttonRNGroups.Enabled = true;
            this.buttonOneGroupNoise.Enabled = !Interface.GroupsNoise;
            this.buttonRNChan.Enabled = !Interface.GroupsNoise;
            this.radioButton3.Enabled = !Interface.GroupsNoise;
            this.radioButton4.Enabled = !Interface.GroupsNoise;
        }
        /// <summary>
        /// Reads the live mute state through SystemMute.Get instead of trusting the cached flag,
        /// then sends the opposite MakroMuteAll command and records the new state.
        /// </summary>
        private void button6_Click(object sender, EventArgs e)
        {
            Log.Add("- user Control-Mute");
            Interface.SystemMute = SystemMute.Get();
            if (Interface.SystemMute)
            {
                TCPnet.MakroMuteAll(false);
                Interface.SystemMute = false;
            }
            else
            {
                TCPnet.MakroMuteAll(true);
                Interface.SystemMute = true;
            }
            this.ShowControls();
        }
        /// <summary>
        /// Removing the handler before adding it keeps exactly one subscription even when Enter
        /// fires many times. Without this, each entry would add one more ShowControls call per 3000
        /// ms tick.
        /// </summary>
        private void tabControl_Enter(object sender, EventArgs e)
        {
            this.ControlUpdateTimer.Enabled = true;
            this.ControlUpdateTimer.Interval = 3000;
            this.ControlUpdateTimer.Tick -= ControlUpdateTimerHandle;
            this.ControlUpdateTimer.Tick += ControlUpdateTimerHandle;
            this.ControlUpdateTimer.Start();
        }
        private void tabControl_Leave(object sender, EventArgs e)
        {
            this.ControlUpdateTimer.Stop();
        }
        /// <summary>
        /// Disabling the timer around ShowControls and re-enabling it restarts the count. The next
        /// refresh therefore comes 3 s after this one finishes, not after it started.
        /// </summary>
        private void ControlUpdateTimerHandle(object sender, EventArgs e)
        {
            this.ControlUpdateTimer.Enabled = false;
            this.ShowControls();
            this.ControlUpdateTimer.Enabled = true;
        }
        /// <summary>
        /// Rebuilds the speaker reference points in panel pixels on each press: fronts on the top
        /// edge, sides at half height, rears on the bottom edge. LFE shares C's position, so both
        /// always get the same delay. CalcDelay then runs at once for the pressed point.
        /// </summary>
        private void panel10_MouseDown(object sender, MouseEventArgs e)
        {
            this.panel10IsMouseDown = true;
            var panel = (Panel) sender;
            var w = panel.Width;
            var h = panel.Height;
            AcusticList.Clear();
            AcusticList.Add(new Acustic("L  ", 0, 0));
            AcusticList.Add(new Acustic("R  ", w, 0));
            AcusticList.Add(new Acustic("C  ", w / 2, 0));
            AcusticList.Add(new Acustic("LFE", w / 2, 0));
            AcusticList.Add(new Acustic("LSS", 0, h / 2));
            AcusticList.Add(new Acustic("RSS", w, h / 2));
            AcusticList.Add(new Acustic("LRS", 0, h));
            AcusticList.Add(new Acustic("RRS", w, h));
            this.CalcDelay(sender, e);
        }
        /// <summary>
        /// Copies each computed delay to every channel whose Type names a reference speaker.
        /// Channels whose type matches no entry keep their current delay.
        /// </summary>
        private void panel10_MouseUp(object sender, MouseEventArgs e)
        {
            this.panel10IsMouseDown = false;
            foreach (var dev in TCPnet.DeviceList.Values)
            {
                foreach (var ch in dev.CL)
                {
                    var ac = GetAcustic(ch.Type);
                    if (ac != null) ch.Delay.Meter = ac.DelayM;
                }
            }
        }
        /// <summary>
        /// Matches names case-insensitively and ignoring padding, so "L  " matches a channel type
        /// "l". Returns the first match, or null when none matches.
        /// </summary>
        private Acustic GetAcustic(string name)
        {
            foreach (var acu in AcusticList)
                if (acu.Name.ToUpper().Trim() == name.ToUpper().Trim())
                    return acu;
            return null;
        }
        private void panel10_MouseMove(object sender, MouseEventArgs e)
        {
            if (!this.panel10IsMouseDown) return;
            this.CalcDelay(sender, e);
        }
        /// <summary>
        /// Draws a radius-5 marker straight onto the panel surface. The next call clears it, and it
        /// is not redrawn by Paint.
        /// </summary>
        private void CalcDelay(object sender, MouseEventArgs e)
        {
            var panel = (Panel) sender;
            var g = panel.CreateGraphics();
            g.Clear(panel.BackColor);
            var pen = new Pen(Color.Red);
            g.DrawArc(pen, e.Location.X - 5, e.Location.Y - 5, 10, 10, 0, 360);
            pen.Dispose();
            g.Dispose();
            // Panel pixels are scaled to room units from textBoxWidth and textBoxHeight. Text that
            // does not parse leaves 0, which makes every distance, and so every delay, 0.
            float.TryParse(this.textBoxWidth.Text, out float w);
            float.TryParse(this.textBoxHeight.Text, out float h);
            foreach (var ac in AcusticList)
                ac.DistanceM = Geometry.Distance(ac.X / (float) panel.Width * w, ac.Y / (float) panel.Height * h,
                    e.X / (float) panel.Width * w, e.Y / (float) panel.Height * h);
            this.listBox2.Items.Clear();
            // Delay is the farthest distance minus each speaker's own distance, so the farthest
            // speaker gets 0 and nearer ones are held back. Example: L at 3.0 and R at 5.0 give
            // maxDist 5.0, so L gets delay 2.0 and R gets 0.0.
            float maxDist = 0;
            foreach (var ac in AcusticList)
                maxDist = Math.Max(maxDist, ac.DistanceM);
            foreach (var ac in AcusticList)
            {
                ac.DelayM = maxDist - ac.DistanceM;
                this.listBox2.Items.Add(ac.Name + "  " + ac.DistanceM.ToString("f1") + "  " +
                                        ac.DelayM.ToString("f1"));
            }
        }
        private void button6_Click_1(object sender, EventArgs e)
        {
            // Reads three EEPROM blocks through TCPnet.ReadEEPROM and passes each reply's Data to
            // Functions.BytesToHex.
            TCPnet.Answer ansFactTemp = TCPnet.ReadEEPROM(0, 90, 4);
            TCPnet.Answer ansDate = TCPnet.ReadEEPROM(0, 94, 4);
            TCPnet.Answer ansCount = TCPnet.ReadEEPROM(0, 8764, 1);
            Functions.BytesToHex(ansFactTemp.Data);
            Functions.BytesToHex(ansDate.Data);
            Functions.BytesToHex(ansCount.Data);
        }
        private void button14_Click(object sender, EventArgs e)
        {
            // Unparsable text leaves v at 0. The byte cast keeps only the low 8 bits, so 300
            // becomes 44.
            int v;
            Int32.TryParse(this.textBox2.Text, out v);
            // The payload is five 5-byte records at offsets 0 to 20, each with four zero bytes
            // followed by v. The 10-byte address buffer holds five copies of channel 0's
            // ADDR_DSP_SELECT_ADAU at 2-byte steps, one per record.
            var data = new byte[25];
            var adr = new byte[10];
            // Looks up the device under key 0 in DeviceList, so a device with that key must be
            // present.
            var dev = TCPnet.DeviceList[0];
            var chan = 0;
            var d1 = new byte[] {0x00, 0x00, 0x00, 0x00, (byte) v};
            data = Functions.Update(data, d1, 0);
            data = Functions.Update(data, d1, 5);
            data = Functions.Update(data, d1, 10);
            data = Functions.Update(data, d1, 15);
            data = Functions.Update(data, d1, 20);
            adr = Functions.Update(adr, dev.CL[chan].ADDR_DSP_SELECT_ADAU, 0);
            adr = Functions.Update(adr, dev.CL[chan].ADDR_DSP_SELECT_ADAU, 2);
            adr = Functions.Update(adr, dev.CL[chan].ADDR_DSP_SELECT_ADAU, 4);
            adr = Functions.Update(adr, dev.CL[chan].ADDR_DSP_SELECT_ADAU, 6);
            adr = Functions.Update(adr, dev.CL[chan].ADDR_DSP_SELECT_ADAU, 8);
            TCPnet.WriteSafeLoad(dev.Id, data, adr, false);
        }
        private void checkBox1_CheckedChanged(object sender, EventArgs e)
        {
            Interface.Project.Drawing.RoundedLine = this.checkBox1.Checked;
        }
        private void button32_Click_1(object sender, EventArgs e)
        {
            // The new connector gets an id one above the current highest connector id, so
            // connector ids stay unique.
            var id = Interface.Project.Drawing.GetMaxID(Drawing.ObjectTypes.Connector);
            Interface.Project.Drawing.AddConnector(id + 1, "", Drawing.ConnectorTypes.Parallel, 2);
        }
        private void buttonWConnections_Click(object sender, EventArgs e)
        {
            // Opens the connections step: clears the preset grid, selects the first amplifier when
            // the list has any, then redraws the diagram.
            this.WizardButtonActivate(this.buttonWConnections);
            this.dataGridEntityPresets.Rows.Clear();
            if (this.listBoxWampList.Items.Count > 0)
                this.listBoxWampList.SelectedIndex = 0;
            this.tabControlWizard.SelectTab(Form1.WizardTabs.tabWConnections.ToString());
            Interface.Project.Drawing.Update();
            Interface.Project.Drawing.Show();
        }
        private void SpeakerGroupEdit(int id, GroupEditReturnToEnum returnTo)
        {
            // Records which tab button3 should return to. If the group cannot be activated, the
            // method stops before the tab changes.
            this.GroupEditReturnTo = returnTo;
            if (!Interface.Project.ActivateGroup(id))
                return;
            this.tabControlWizard.SelectTab(Form1.WizardTabs.tabWGroupConfig.ToString());
            this.labelW_GroupType.Text = Interface.Project.Drawing.GetGroup(id).Model;
            this.SpeakerGridUpdate();
            // Channel 0's amp model is set to DCALL before its Type.List is read, so the type
            // choices come from that model. The downstream combos and the preset filter are
            // cleared so the cascade starts fresh.
            Presets.Channels[0].AmpModel = AmpModels.DCALL;
            this.comboBoxWtype.Items.Clear();
            this.comboBoxWtype.Items.AddRange(Presets.Channels[0].Type.List);
            this.comboBoxWmodel.Items.Clear();
            this.comboBoxWimp.Items.Clear();
            this.comboBoxWcon.Items.Clear();
            Presets.ClearFilter();
        }
        private void buttonWHall_Click(object sender, EventArgs e)
        {
            this.WizardHall();
        }
        private void WizardHall()
        {
            this.WizardButtonActivate(this.buttonWHall);
            this.tabControlWizard.SelectTab(Form1.WizardTabs.tabWHall.ToString());
            this.WShowHallParams();
        }
        private void WShowHallParams()
        {
            // Rebuilds the hall parameter grid while remembering the scroll row and selected cell,
            // and restores them afterwards. dataGridWHallUpdateMode stays true for the whole
            // rebuild.
            dataGridWHallUpdateMode = true;
            var scrollRow = this.dataGridWHallParams.FirstDisplayedScrollingRowIndex;
            Point lastCellIndex;
            if (this.dataGridWHallParams.SelectedCells.Count > 0)
                lastCellIndex = new Point(this.dataGridWHallParams.SelectedCells[0].ColumnIndex,
                    this.dataGridWHallParams.SelectedCells[0].RowIndex);
            else lastCellIndex = new Point(0, 0);
            var colorR = Color.LightGray;
            var c = 6;
            this.dataGridWHallParams_ColumnResize();
            this.dataGridWHallParams.ScrollBars = ScrollBars.Vertical;
            this.dataGridWHallParams.ColumnHeadersVisible = false;
            this.dataGridWHallParams.RowHeadersVisible = false;
            this.dataGridWHallParams.Rows.Clear();
            object[] r;
            foreach (var parGr in Interface.Project.Drawing.Data.Parameters)
            {
                this.GroupVisibility(parGr);
                if (!parGr.Visible)
                    continue;
                // Group header row: column 0 holds the "+" or "-" expand marker, column 1 the
                // display text, column 4 the parameter count and column 5 the group key. Header
                // rows are grey and read-only.
                r = new object[c];
                r[0] = parGr.Show ? "-" : "+";
                r[1] = parGr.GroupNameText;
                r[4] = parGr.Parameters.Count;
                r[5] = parGr.GroupName;
                this.dataGridWHallParams.Rows.Add(r);
                foreach (DataGridViewCell cell in this.LastRow(this.dataGridWHallParams).Cells)
                {
                    cell.Style.BackColor = colorR;
                    cell.ReadOnly = true;
                }
                if (parGr.Show)
                {
                    foreach (var par in parGr.Parameters)
                    {
                        this.ParameterVisibility(par);
                        // A parameter is skipped when the current value of its ShowIfParameter,
                        // compared as a string, differs from its ShowIfValue.
                        if (Interface.Project.Drawing.GetParameter(par.ShowIfParameter).Value != par.ShowIfValue)
                            continue;
                        if (!par.Visible)
                            continue;
                        r = new object[c];
                        r[1] = par.Text;
                        r[2] = par.Value;
                        r[5] = par.Name;
                        this.dataGridWHallParams.Rows.Add(r);
                        // The default text cell in column 2 is swapped for a check box or combo
                        // cell to suit the parameter type.
                        switch (par.Type)
                        {
                            case Drawing.ParameterTypes.Text:
                                r[2] = par.Value;
                                break;
                            case Drawing.ParameterTypes.CheckBox:
                            {
                                var checkBox = new DataGridViewCheckBoxCell();
                                this.LastRow(this.dataGridWHallParams).Cells[2] = checkBox;
                                // The check box is ticked only for the exact string "True", the
                                // form bool.ToString produces.
                                this.LastRow(this.dataGridWHallParams).Cells[2].Value = par.Value == "True";
                                break;
                            }
                            case Drawing.ParameterTypes.ComboBox:
                            {
                                var combo = new DataGridViewComboBoxCell();
                                combo.DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton;
                                combo.Items.AddRange(par.Items.ToArray());
                                this.LastRow(this.dataGridWHallParams).Cells[2] = combo;
                                this.LastRow(this.dataGridWHallParams).Cells[2].Value = par.Value;
                                break;
                            }
                        }
                        // Under Mono the cell setter above inserts rather than replaces, which
                        // shifts the name out of column 5, so it is set again.
                        this.LastRow(this.dataGridWHallParams).Cells[5].Value = par.Name;
                        this.LastRow(this.dataGridWHallParams).Cells[0].Style.BackColor = colorR;
                    }
                }
            }
            // The saved scroll row and selection are clamped to the new row count, so a shorter
            // grid does not leave an index past its end.
            scrollRow = Functions.Range(scrollRow, 0, this.dataGridWHallParams.Rows.Count - 1);
            lastCellIndex.Y = Functions.Range(lastCellIndex.Y, 0, this.dataGridWHallParams.Rows.Count - 1);
            this.dataGridWHallParams.FirstDisplayedScrollingRowIndex = scrollRow;
            this.dataGridWHallParams.ClearSelection();
            this.dataGridWHallParams[lastCellIndex.X, lastCellIndex.Y].Selected = true;
            dataGridWHallUpdateMode = false;
        }
        private void GroupVisibility(Drawing.ParameterGroup parameterGroup)
        {
        }
        /// <summary>
        /// Shows the per-group rear-wall counts for a symmetric room and separate left and right
        /// counts otherwise. Bass-management rows also need BassManegementSpeakersProvided, and
        /// their ShowIf is tied to ShowAll being "True". Example: symmetric true with bass false
        /// shows RearWallSurroundSpeakersPerGroup but hides RearWallBassManagementSpeakersPerGroup.
        /// </summary>
        private void ParameterVisibility(Drawing.Parameter parameter)
        {
            var isSymmetric = Interface.Project.Drawing.GetParameter(Drawing.ParameterNames.SymmetricRoom).ValueBool;
            var isBassDelegated = Interface.Project.Drawing.GetParameter(Drawing.ParameterNames.BassManegementSpeakersProvided).ValueBool;
            switch (parameter.Name)
            {
                case Drawing.ParameterNames.RearWallSurroundSpeakersPerGroup:
                case Drawing.ParameterNames.RearWallAdditionalSpeakersPerGroup:
                    parameter.Visible = isSymmetric;
                    break;
                case Drawing.ParameterNames.RearWallLeftSurroundSpeakers:
                case Drawing.ParameterNames.RearWallLeftAdditionalGroupSpeakers:
                case Drawing.ParameterNames.RearWallRightSurroundSpeakers:
                case Drawing.ParameterNames.RearWallRightAdditionalGroupSpeakers:
                    parameter.Visible = !isSymmetric;
                    break;
                case Drawing.ParameterNames.RearWallBassManagementSpeakersPerGroup:
                    parameter.ShowIfParameter = Drawing.ParameterNames.ShowAll;
                    parameter.ShowIfValue = true.ToString();
                    parameter.Visible = isSymmetric && isBassDelegated;
                    break;
                case Drawing.ParameterNames.RearWallLeftBassManagementSpeakers:
                case Drawing.ParameterNames.RearWallRightBassManagementSpeakers:
                    parameter.ShowIfParameter = Drawing.ParameterNames.ShowAll;
                    parameter.ShowIfValue = true.ToString();
                    parameter.Visible = !isSymmetric && isBassDelegated;
                    break;
            }
        }
        /// <summary>
        /// Indexes Count - 1, so an empty grid would throw. Here it is called only right after
        /// Rows.Add.
        /// </summary>
        private DataGridViewRow LastRow(DataGridView dataGrid)
        {
            return dataGrid.Rows[dataGrid.Rows.Count - 1];
        }
        /// <summary>
        /// Handling DataError logs the message in place of the DataGridView's default error dialog.
        /// </summary>
        private void dataGridWHallParams_DataError(object sender, DataGridViewDataErrorEventArgs e)
        {
            Log.Add("dataGridWHallParams_DataError");
            Log.Add(e.Exception.Message);
        }
        private void buttonWSpeakers_Click(object sender, EventArgs e)
        {
            this.WizardSpeakers();
        }
        private void WizardSpeakers()
        {
            // Clears any speaker selection before drawing the speaker view and starting edit mode.
            Log.Add("WizardSpeakers");
            this.WizardButtonActivate(this.buttonWSpeakers);
            this.tabControlWizard.SelectTab(Form1.WizardTabs.tabWSpeakers.ToString());
            this.ClearSpeakerSelection();
            this.ShowWSpeaker();
            this.WSpeakerStartEdit();
        }
        /// <summary>
        /// Draws a 2-pixel frame straight onto the panel's window, without Paint, tracing (2,2),
        /// (w-4,2), (w-4,h-4), (2,h-4) and back to (2,2). The struct p is copied into the list on
        /// each Add, so changing it afterwards does not alter points already added.
        /// </summary>
        private void PanelFrame(Panel panel, Color color)
        {
            var g = Graphics.FromHwnd(panel.Handle);
            var list = new List<Point>();
            var p = new Point(2, 2);
            list.Add(p);
            p.X = panel.Width - 4;
            list.Add(p);
            p.Y = panel.Height - 4;
            list.Add(p);
            p.X = 2;
            list.Add(p);
            p.Y = 2;
            list.Add(p);
            g.DrawLines(new Pen(color, 2), list.ToArray());
        }
        private void button3_Click(object sender, EventArgs e)
        {
            // Returns to the tab recorded by SpeakerGroupEdit; any other value leaves the current
            // tab as it is.
            switch (this.GroupEditReturnTo)
            {
                case GroupEditReturnToEnum.CinemaMode:
                    this.tabControlWizard.SelectTab(Form1.WizardTabs.tabWSpeakers.ToString());
                    Log.Add("button3_Click");
                    break;
                case GroupEditReturnToEnum.ConnectionsPanel:
                    this.tabControlWizard.SelectTab(Form1.WizardTabs.tabWConnections.ToString());
                    break;
            }
        }
        /// <summary>
        /// Fills a combo with the sorted, de-duplicated values that the current filter allows. With
        /// one candidate it sets Text, which fires that combo's TextChanged and moves the cascade
        /// to the next stage. Example: a single impedance "8" fills the connection combo with no
        /// click.
        /// </summary>
        private void FilteredCombo(ComboBox combo, Presets.Property prop)
        {
            var list = Presets.ParamFromFilter(prop);
            list.Sort();
            combo.Items.Clear();
            combo.Items.AddRange(list.Distinct().ToArray());
            if (combo.Items.Count == 1) combo.Text = combo.Items[0].ToString();
        }
        private void button31_Click_1(object sender, EventArgs e)
        {
            // Edits group 0 and returns to the cinema-mode speakers tab afterwards.
            this.SpeakerGroupEdit(0,
                Form1.GroupEditReturnToEnum.CinemaMode);
        }
        private void comboBoxWtype_TextChanged(object sender, EventArgs e)
        {
            // Each cascade stage clears the range text and the combos after it, then narrows the
            // filter with every choice made so far.
            this.textBoxWrange.Text = "";
            this.comboBoxWimp.Items.Clear();
            this.comboBoxWcon.Items.Clear();
            Presets.SetFilter(this.comboBoxWtype.Text);
            this.FilteredCombo(this.comboBoxWmodel, Presets.Property.Speaker);
        }
        private void comboBoxWmodel_TextChanged(object sender, EventArgs e)
        {
            this.textBoxWrange.Text = "";
            this.comboBoxWcon.Items.Clear();
            Presets.SetFilter(this.comboBoxWtype.Text, this.comboBoxWmodel.Text);
            this.FilteredCombo(this.comboBoxWimp, Presets.Property.Impedance);
        }
        private void comboBoxWImp_TextChanged(object sender, EventArgs e)
        {
            this.textBoxWrange.Text = "";
            Presets.SetFilter(this.comboBoxWtype.Text, this.comboBoxWmodel.Text, this.comboBoxWimp.Text);
            this.FilteredCombo(this.comboBoxWcon, Presets.Property.Connection);
        }
        private void comboBoxWcon_TextChanged(object sender, EventArgs e)
        {
            this.textBoxWrange.Text = "";
            Presets.SetFilter(this.comboBoxWtype.Text, this.comboBoxWmodel.Text, this.comboBoxWimp.Text,
                this.comboBoxWcon.Text);
            // "DUAL" and "BRIDGE", in any case, run the loop twice, so the range tags from the
            // first filtered preset appear twice. A range is tagged when its array has more than
            // one element. Example: HF and LF arrays with a DUAL connection give "(HF)  (LF)  (HF)
            // (LF)  ".
            var c = 1;
            if (this.comboBoxWcon.Text.ToUpper() == "DUAL" || this.comboBoxWcon.Text.ToUpper() == "BRIDGE") c = 2;
            while (c-- > 0)
                if (Presets.Filtered.Count > 0)
                {
                    this.textBoxWrange.Text += Presets.Filtered[0].HF.Length > 1 ? "(HF)  " : "";
                    this.textBoxWrange.Text += Presets.Filtered[0].MF.Length > 1 ? "(MF)  " : "";
                    this.textBoxWrange.Text += Presets.Filtered[0].LF.Length > 1 ? "(LF)  " : "";
                    this.textBoxWrange.Text += Presets.Filtered[0].FR.Length > 1 ? "(FR)  " : "";
                }
        }
        private void SpeakerGridUpdate()
        {
            this.panelWcolor.BackColor = Interface.Project.ActiveGroup.Color;
            this.dataGridSpeakerList.Rows.Clear();
            foreach (var speaker in Interface.Project.ActiveGroup.Speakers)
            {
                // Column 3 holds the speaker's hash code, which button35 uses to find and remove
                // that speaker.
                var row = new object[4];
                row[0] = speaker.Model;
                row[1] = speaker.Resist + "Ω " + speaker.Connection;
                row[2] = "";
                row[3] = speaker.GetHashCode();
                foreach (var r in speaker.Ranges)
                    row[2] += r + "  ";
                this.dataGridSpeakerList.Rows.Add(row);
            }
            // Remove is enabled only while the group has speakers, which keeps button35 from
            // indexing an empty grid.
            this.button35.Enabled = this.dataGridSpeakerList.Rows.Count > 0;
        }
        private void panelWcolor_Click(object sender, EventArgs e)
        {
            // Only recolours panelWcolor; nothing here writes the colour back to the active group.
            ColorDialog dialog = new ColorDialog();
            if (dialog.ShowDialog() != DialogResult.OK) return;
            this.panelWcolor.BackColor = dialog.Color;
        }
        private void button33_Click(object sender, EventArgs e)
        {
            Interface.Project.Save();
        }
        private void button34_Click(object sender, EventArgs e)
        {
            // After loading, the hall grid, diagram, online comparison, rack view and hall schema
            // are refreshed in turn, so each view shows the loaded project.
            Interface.Project.Load();
            this.WShowHallParams();
            Log.Add("button34_Click");
            Interface.Project.Drawing.Update();
            Interface.Project.Drawing.Show();
            this.WOnLineUpdate();
            Interface.Project.Drawing.WizardRackDraw();
            this.WHallSchemaUpdate();
        }
        private void button35_Click(object sender, EventArgs e)
        {
            // Uses the row of the first selected cell and the hash stored in column 3, then
            // rebuilds the grid so the removed speaker disappears.
            int row_n = this.dataGridSpeakerList.SelectedCells[0].RowIndex;
            var hash = (int) this.dataGridSpeakerList[3, row_n].Value;
            Interface.Project.ActiveGroup.RemoveSpeaker(hash);
            this.SpeakerGridUpdate();
        }
        private void GroupEditHandle(int id)
        {
            this.SpeakerGroupEdit(id,
                Form1.GroupEditReturnToEnum.ConnectionsPanel);
        }
        private void buttonWOnLine_Click(object sender, EventArgs e)
        {
            this.WizardButtonActivate(this.buttonWOnLine);
            this.tabControlWizard.SelectTab(Form1.WizardTabs.tabWOnLine.ToString());
            // Enforces a minimum window width of 1020 pixels on entering the online step.
            var minWidth = 1020;
            if (this.Width < minWidth) this.Width = minWidth;
            this.WOnLineUpdate();
        }
        private void WOnLineUpdate()
        {
            // Real grid: one row per channel of each device. Device Id 0 with Model M shows as
            // "1-MAE"; other devices lack the trailing E. Column 6 is the name at the channel's
            // PresetN index, and column 7 is the preset's range, or "-" when no preset has that
            // name.
            this.dataGridWampReal.Rows.Clear();
            foreach (var dev in TCPnet.DeviceList.Values)
            {
                var d = new object[8];
                foreach (var ch in dev.CL)
                {
                    var displayName = $"{dev.Id + 1}-{dev.Model}A";
                    if (dev.Id == 0) displayName += "E";
                    d[0] = dev.Id + 1;
                    d[1] = displayName;
                    d[2] = Functions.BytesToHex(dev.Pasport.Serial);
                    d[3] = $@"{ch.Id + 1}";
                    d[4] = ch.Type;
                    d[5] = ch.Name;
                    var presetName = dev.PresetNames[ch.PresetN];
                    d[6] = presetName;
                    var preset = Presets.GetPresetByName(presetName, 0);
                    d[7] = preset == null ? "-" : preset.Range;
                    this.dataGridWampReal.Rows.Add(d);
                }
            }
            if (this.dataGridWampReal.Rows.Count == 0)
            {
                this.labelWNoAmp1.Visible = true;
                this.labelWNoAmp2.Visible = true;
            }
            else
            {
                this.labelWNoAmp1.Visible = false;
                this.labelWNoAmp2.Visible = false;
            }
            this.dataGridWampReal.SelectionMode = DataGridViewSelectionMode.CellSelect;
            this.dataGridWampVirtual.Rows.Clear();
            VirtAmpList.Clear();
            VirtAmpListTemp.Clear();
            // Virtual grid: one row per port of each drawing amplifier, collected in
            // VirtAmpListTemp and then copied into VirtAmpList.
            for (var ampId = 0; ampId < Interface.Project.Drawing.Data.AmpList.Count; ampId++)
            {
                var virtAmp = new VirtAmp();
                virtAmp.VchanList = new List<VirtChan>();
                var d = new object[8];
                var amp = this.GetAmp(ampId);
                if (amp == null)
                    return;
                foreach (var port in amp.Ports)
                {
                    var aesChan = port.AesN;
                    // A bridged port reports its bridge partner's AES channel, shown 1-based.
                    if (port.Bridge.On) aesChan = port.Bridge.Port.AesN;
                    d[0] = amp.Id + 1;
                    d[1] = amp.Model;
                    d[2] = port.Id + 1;
                    d[6] = aesChan + 1;
                    virtAmp.Id = amp.Id;
                    virtAmp.Model = amp.Model;
                    var chan = new VirtChan();
                    chan.Id = port.Id;
                    if (port.Enable)
                    {
                        d[3] = "";
                        d[4] = port.SpeakerModel;
                        d[5] = port.PresetName;
                        chan.SpeakerModel = port.SpeakerModel;
                        chan.PresetName = port.PresetName;
                    }
                    else
                    {
                        // A disabled port is shown as the bridge pair, for example "Bridge (1-2)",
                        // with the bridge port's speaker and preset.
                        d[3] = $@"Bridge ({port.Bridge.Ports[0].Id + 1}-{port.Bridge.Ports[1].Id + 1})";
                        d[4] = port.Bridge.Port.SpeakerModel;
                        d[5] = port.Bridge.Port.PresetName;
                        chan.SpeakerModel = port.Bridge.Port.SpeakerModel;
                        chan.PresetName = port.Bridge.Port.PresetName;
                    }
                    virtAmp.VchanList.Add(chan);
                    this.dataGridWampVirtual.Rows.Add(d);
                }
                VirtAmpListTemp.Add(virtAmp);
            }
            for (var iL = 0; iL < VirtAmpListTemp.Count; iL++)
                VirtAmpList.Add(VirtAmpListTemp[iL]);
            this.dataGridWampVirtual.Columns[0].SortMode = DataGridViewColumnSortMode.Programmatic;
            this.buttonCopyRealAMP.Enabled = this.dataGridWampReal.Rows.Count > 0;
            this.buttonCopyVirtAMP.Enabled =
                this.dataGridWampReal.Rows.Count > 0 && this.dataGridWampVirtual.Rows.Count > 0;
            // A speaker model containing "CONFLICT" is coloured and disables copying the virtual
            // setup to the real devices.
            for (var i = 0; i < this.dataGridWampVirtual.Rows.Count; i++)
                if (this.dataGridWampVirtual[4, i].Value != null &&
                    ((string) this.dataGridWampVirtual[4, i].Value).ToUpper().Contains("CONFLICT"))
                {
                    this.dataGridWampVirtual[4, i].Style.BackColor = this.PresetConflictColor;
                    this.dataGridWampVirtual[5, i].Style.BackColor = this.PresetConflictColor;
                    this.buttonCopyVirtAMP.Enabled = false;
                }
            // Preset names are compared row by row after Functions.Cleen normalises them, so the
            // two grids are expected to list channels in the same order. Mismatched real cells
            // turn pink. The loop stops at the first row where either name is null.
            var countRows = Math.Min(this.dataGridWampReal.RowCount, this.dataGridWampVirtual.RowCount);
            for (var i = 0; i < countRows; i++)
            {
                var real = (string) this.dataGridWampReal[6, i].Value;
                var virt = (string) this.dataGridWampVirtual[5, i].Value;
                if (real == null || virt == null) return;
                if (Functions.Cleen(real) != Functions.Cleen(virt)) this.dataGridWampReal[6, i].Style.BackColor = Color.Pink;
            }
        }
        /// <summary>
        /// Looks for the amplifier whose Id matches; otherwise it falls back to the list position
        /// of the same number.
        /// </summary>
        private Drawing.Entity GetAmp(int id)
        {
            foreach (Drawing.Entity item in Interface.Project.Drawing.Data.AmpList)
                if (item.Id == id) return item;
            return Interface.Project.Drawing.Data.AmpList[id];
        }
        private void button30_Click(object sender, EventArgs e)
        {
            // Unparsable text gives id 0. The same id is sent to TCPnet.SwitchToBL and set on
            // Firmware.XMEGA.Amp before CheckBLmode runs, and the resulting BLmode is shown.
            int.TryParse(this.textBox8.Text, out int id);
            TCPnet.SwitchToBL(id);
            Firmware.XMEGA.Amp.Id = id;
            Firmware.XMEGA.CheckBLmode();
            this.textBox9.Text = Firmware.XMEGA.Amp.BLmode.ToString();
        }
        private void buttonCopyAMP_Click(object sender, EventArgs e)
        {
            // Asks before replacing the diagram's amplifiers. The loop keeps removing the item at
            // index 0 until the list is empty.
            if (Interface.Project.Drawing.Data.AmpList.Count > 0)
                if (MessageBox.Show("The connection diagram already contains amplifiers. Want to replace them all?",
                    "Warning", MessageBoxButtons.YesNo) == DialogResult.No) return;
            while (Interface.Project.Drawing.Data.AmpList.Count > 0)
                Interface.Project.Drawing.Remove(Interface.Project.Drawing.Data.AmpList[0]);
            foreach (var dev in TCPnet.DeviceList.Values)
            {
                // Adds one amplifier per real device, with the same Id and model. Each channel's
                // preset name goes onto the matching port, together with the speaker that
                // Presets.GetSpeaker finds for it. The AES settings are written once per channel
                // with the same values.
                Interface.Project.AddAmp(dev.Id, dev.Model.ToString(), 2);
                foreach (var ch in dev.CL)
                {
                    var presetName = dev.PresetNames[ch.PresetN];
                    var ampEntity = Interface.Project.Drawing.GetAmpById(dev.Id);
                    ampEntity.Ports[ch.Id].PresetName = presetName;
                    ampEntity.Ports[ch.Id].SpeakerModel = Presets.GetSpeaker(presetName);
                    ampEntity.AesN = 1;
                    ampEntity.AESMode = Drawing.AESModes.AES_1_8;
                }
            }
            MessageBox.Show("Amplifiers added to the wiring diagram.");
            this.WOnLineUpdate();
        }
    }
}
