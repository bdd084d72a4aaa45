/*
 * Runs the main form's pages: drag-and-drop channel mapping in two grids, the control panel,
 * configuration loading and saving, the firmware update table, the log view and the navigation
 * buttons. In each mapping grid, MouseDown stores the pressed cell and its value in the shared
 * fields PointSouce and valueFromMouseDown. MouseMove then starts a copy drag, and DragDrop moves
 * the value to an empty cell in the same row. DragDrop then pushes the new mapping to the devices
 * through DragChannelCinema or DragChannelComm and refills the grid. On the update tab,
 * FillUpgradeTab builds rows from Firmware.Update.AmpDict, checkbox clicks drive ButtonStatus, and
 * the buttons copy row flags back into AmpDict before opening the modal UpdateForm. While a modal
 * dialog is open, Interface.ActiveForm points to it; it is reset to null when the dialog closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Linq;
using System.Threading;

namespace Cinema
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Подсвечивает красным те каналы, которые замьючены
        /// </summary>
        void ColoriseMute(DataGridView dg)
        {
            // Only cells in column 0 are handled, and each of them must carry a CellTag in Tag, or
            // the cast throws. A cell is only ever turned red here and never reset, so a grid that
            // was refilled beforehand shows the current mute state.
            foreach (DataGridViewRow Ri in dg.Rows)
            {
                foreach (DataGridViewCell Ci in Ri.Cells)
                {
                    if (Ci.ColumnIndex >= 1) continue;
                    int devN = ((CellTag)Ci.Tag).DevN;
                    int chn = ((CellTag)Ci.Tag).ChN;
                    // The control bits are read again for every cell, so a device with several
                    // channels in the grid is queried once per channel before its Mute flag is
                    // checked.
                    TCPnet.ReadControlBits(TCPnet.DeviceList[devN]);
                    if (TCPnet.DeviceList[devN].CL[chn].Mute) Ci.Style.BackColor = Color.Red; //Подсвечиваем красным замьюченные
                }
            }
        }

        void dataGridMapCinema_MouseDown(object sender, MouseEventArgs e)
        {
            DataGridView.HitTestInfo hti = dataGridMapCinema.HitTest(e.X, e.Y);
            // The value is reset first, so a press on a header or on columns 0 and 1 leaves
            // nothing to drag, and MouseMove then does nothing.
            valueFromMouseDown = null;
            if (hti.RowIndex != -1 && hti.ColumnIndex > 1)
            {
                valueFromMouseDown = dataGridMapCinema.Rows[hti.RowIndex].Cells[hti.ColumnIndex].Value;
                PointSouce.X = hti.ColumnIndex;
                PointSouce.Y = hti.RowIndex;
            }
        }

        void dataGridMapCinema_MouseMove(object sender, MouseEventArgs e)
        {
            // A drag starts only while the left button is held and the pressed cell had a
            // non-empty value. DoDragDrop blocks until the drop ends, so MouseMove does not start
            // a second drag meanwhile.
            if ((e.Button & MouseButtons.Left) == MouseButtons.Left)
            {
                if (valueFromMouseDown == null || (string)valueFromMouseDown == "")
                    return;
                else dataGridMapCinema.DoDragDrop(valueFromMouseDown, DragDropEffects.Copy);
            }
        }

        void dataGridMapCinema_DragDrop(object sender, DragEventArgs e)
        {
            // The drop position comes in screen coordinates and must be converted to grid
            // coordinates before hit testing.
            Point clientPoint = dataGridMapCinema.PointToClient(new Point(e.X, e.Y));
            //If the drag operation was a copy then...
            if (e.Effect == DragDropEffects.Copy)
            {
                string strValue = e.Data.GetData(typeof(System.String)) as System.String;
                DataGridView.HitTestInfo Target = dataGridMapCinema.HitTest(clientPoint.X, clientPoint.Y);
                if (Target.ColumnIndex != -1 && Target.RowIndex != -1)
                {
                    PointTarget.X = Target.ColumnIndex;
                    // The target row is forced to the source row, so a value can only move
                    // sideways within its own row, whatever row the mouse is over. For example,
                    // dragging from cell (3,2) onto (5,4) targets (5,2).
                    PointTarget.Y = PointSouce.Y;
                    // The drop is accepted only into an empty cell. Dropping back onto the source
                    // cell therefore does nothing, because that cell still holds the value.
                    if ((string)dataGridMapCinema[Target.ColumnIndex, PointTarget.Y].Value == "" || dataGridMapCinema[Target.ColumnIndex, PointTarget.Y].Value == null)
                    {
                        dataGridMapCinema[PointTarget.X, PointTarget.Y].Value = strValue;
                        //delete original
                        dataGridMapCinema[PointSouce.X, PointTarget.Y].Value = ""; //Режим входного сигнала этой ячейки установится по умолчанию
                        // The target cell's CellTag says which device, channel and input the new
                        // position stands for. FillGridCinema redraws the grid from the updated
                        // channel data afterwards.
                        DragChannelCinema(dataGridMapCinema[PointTarget.X, PointTarget.Y].Tag as CellTag);
                        FillGridCinema();
                    }
                }
            }
        }

        void dataGridMapCinema_SelectionChanged(object sender, EventArgs e)
        {
            dataGridMapCinema.ClearSelection();
        }

        void dataGridMapCinema_DragOver(object sender, DragEventArgs e)
        {
            // Every drag over the grid is reported as a copy, which is the effect that DragDrop
            // checks before acting.
            e.Effect = DragDropEffects.Copy;
        }

        /// <summary>
        /// Applies the input chosen by a drop in the cinema grid to the device channel named in the
        /// tag. ChannelSouceSelectHandle is handed to CopyParameters as the callback that shows the
        /// modal selection dialog.
        /// </summary>
        void DragChannelCinema(CellTag tag)
        {
            TCPnet.Device deviceSouce = TCPnet.DeviceList[tag.DevN];
            int sourceN = tag.ChN;
            TCPnet.Device.Channel SouceChan = deviceSouce.CL[sourceN];
            int tagN = tag.Input;

            Log.Add("DragChannelCinema dev:" + ChannelTypes.Type(SouceChan.TypeN) + " tag:" + ChannelTypes.Type(tagN));

            // Parameters for input tagN are copied onto the source channel first. The channel's
            // Input and its pair are adjusted only after that copy.
            ChList.CopyParameters(deviceSouce, sourceN, tagN, ChannelSouceSelectHandle);

            int sourceTypeN = ChannelTypes.TypeN(SouceChan.Type);
            int pairedTypeN = ChannelTypes.TypeN(SouceChan.PairedCh.Type);

            SouceChan.Input = sourceTypeN;


            // Pair linking is done only when both the channel and its paired channel have type
            // numbers from 0 to 7. Any other type, such as a negative TypeN result, skips it.
            if (0 <= sourceTypeN && sourceTypeN < 8 && 0 <= pairedTypeN && pairedTypeN < 8)
            {
                // When the two channels carry different pair numbers, the paired channel takes
                // this channel's number and then gets its parameters copied using its own TypeN as
                // the input index.
                if (SouceChan.PairNo != SouceChan.PairedCh.PairNo)
                {
                    int d = SouceChan.PairedCh.TypeN;
                    int devN = ChannelTypes.GetPair(deviceSouce); //номер удвоенного устройства
                    int pairN = SouceChan.NoInPair;
                    int id = devN * 2 + pairN; //Index удвоенного устройства

                    SouceChan.PairedCh.PairNo = SouceChan.PairNo;
                    id = SouceChan.PairedCh.TypeN;
                    SouceChan.PairedCh.TypeN = d;

                    ChList.CopyParameters(deviceSouce, SouceChan.PairedCh.Id, id, ChannelSouceSelectHandle);
                }
            }
            // Channel selectors are written to the device only for tag inputs 8 and 9.
            if (tagN == 8 || (tagN == 9))
            {
                TCPnet.WriteChannelSelectors(SouceChan);
            }
        }


        /// <summary>
        /// Applies a drop in the common grid: the channel's TypeN and Input are both set to the
        /// tag's input. The type and name are then written to the device before the pair and
        /// selector writes.
        /// </summary>
        void DragChannelComm(CellTag tag)
        {
            int devN = tag.DevN;
            int sourceN = tag.ChN;
            int tagN = tag.Input;
            TCPnet.Device device = TCPnet.DeviceList[devN];
            TCPnet.Device.Channel sourceChan = device.CL[sourceN];

            sourceChan.TypeN = tagN;
            sourceChan.Input = tagN;


            Log.Add(String.Format("DragChannelComm ChN={0} Input={1}", tag.ChN, tag.Input));

            TCPnet.WriteChTypeName(device.CL[sourceN]);             //Запись на устройство имен и типов

            int sourceTypeN = sourceChan.TypeN;
            int pairedTypeN = sourceChan.PairedCh.TypeN;

            // When both channels of the pair have type numbers from 0 to 7, the paired channel is
            // given this channel's pair number and its own type and name are written as well.
            if (0 <= sourceTypeN && sourceTypeN < 8 && 0 <= pairedTypeN && pairedTypeN < 8)
            {
                sourceChan.PairedCh.PairNo = sourceChan.PairNo;
                TCPnet.WriteChTypeName(device.CL[sourceChan.PairedCh.Id]);  //Запись также для канала в паре
            }

            // Together with the next test, selectors are written for every tag input from 0 to 9;
            // inputs outside that range get no selector write.
            if (0 <= tagN && tagN <= 7) //Если выбран процессорный входной сигнал, то дополнительно задаем селекторы
            {
                TCPnet.WriteChannelSelectors(sourceChan);
            }
            if (8 <= tagN && tagN <= 9) //Если выбран процессорный входной сигнал, то дополнительно задаем селекторы 
            {
                TCPnet.WriteChannelSelectors(sourceChan);
            }
            //Перерисовать эквалайзер для открытого канала
            DrawControll.ChannelGroupCheck(sourceChan, sourceChan.Type + sourceChan.Name, true);
        }
        //Drag&Drop между таблицами для типов входов и маппинга аудиосигнала (END)
        void dataGridMapCommon_MouseDown(object sender, MouseEventArgs e)
        {
            // Same press handling as the cinema grid, sharing the same PointSouce and
            // valueFromMouseDown fields.
            DataGridView.HitTestInfo hti = dataGridMapCommon.HitTest(e.X, e.Y);
            valueFromMouseDown = null;
            if (hti.RowIndex != -1 && hti.ColumnIndex > 1)
            {
                valueFromMouseDown = dataGridMapCommon.Rows[hti.RowIndex].Cells[hti.ColumnIndex].Value;
                PointSouce.X = hti.ColumnIndex;
                PointSouce.Y = hti.RowIndex;
            }
        }

        /// <summary>
        /// Starts a copy drag from the common grid under the same conditions as the cinema grid:
        /// left button held and a non-empty pressed value.
        /// </summary>
        void dataGridMapCommon_MouseMove(object sender, MouseEventArgs e)
        {
            if ((e.Button & MouseButtons.Left) == MouseButtons.Left)
            {
                if (valueFromMouseDown == null || (string)valueFromMouseDown == "")
                    return;
                else dataGridMapCommon.DoDragDrop(valueFromMouseDown, DragDropEffects.Copy);
            }
        }

        /// <summary>
        /// Same drop rules as the cinema grid, with the target kept in the source row and accepted
        /// only when empty. Here the source cell is also marked selected, and the device is updated
        /// through DragChannelComm.
        /// </summary>
        void dataGridMapCommon_DragDrop(object sender, DragEventArgs e)
        {
            Point clientPoint = dataGridMapCommon.PointToClient(new Point(e.X, e.Y));
            //If the drag operation was a copy then...
            if (e.Effect == DragDropEffects.Copy)
            {
                string strValue = e.Data.GetData(typeof(System.String)) as System.String;
                DataGridView.HitTestInfo Target = dataGridMapCommon.HitTest(clientPoint.X, clientPoint.Y);
                if (Target.ColumnIndex != -1 && Target.RowIndex != -1)
                {
                    PointTarget.X = Target.ColumnIndex;
                    PointTarget.Y = PointSouce.Y;
                    if ((string)dataGridMapCommon[Target.ColumnIndex, PointTarget.Y].Value == "" || dataGridMapCommon[Target.ColumnIndex, PointTarget.Y].Value == null)
                    {
                        dataGridMapCommon[PointTarget.X, PointTarget.Y].Value = strValue;
                        //delete original
                        dataGridMapCommon[PointSouce.X, PointTarget.Y].Value = ""; //Режим входного сигнала этой ячейки установится по умолчанию
                        // Setting Selected raises SelectionChanged, whose handler clears the
                        // grid's selection again.
                        dataGridMapCommon.Rows[PointTarget.Y].Cells[PointSouce.X].Selected = true;
                        DragChannelComm(dataGridMapCommon[PointTarget.X, PointTarget.Y].Tag as CellTag);
                        FillGridCommon();
                    }
                }
            }
        }


        /// <summary>
        /// Refills the common grid from channel data that was read earlier; it does not query the
        /// devices.
        /// </summary>
        void FillGridCommon()
        {
            //Переписывает данные в COMMON в соответствии с ранее считанными
            ChannelSourceCommon();
        }

        /// <summary>
        /// Both mapping grids clear any selection at once, so no cell stays highlighted after a
        /// click or a drop.
        /// </summary>
        void dataGridMapCommon_SelectionChanged(object sender, EventArgs e)
        {
            dataGridMapCommon.ClearSelection();
        }

        void dataGridMapCommon_DragOver(object sender, DragEventArgs e)
        {
            e.Effect = DragDropEffects.Copy;
        }

        /// <summary>
        /// Enables or disables all ten A and D audio system buttons together. ShowControls passes
        /// the cinema mode, so they can be used only while cinema mode is on.
        /// </summary>
        private void AudioSystemButtonSet(bool on)
        {
            buttonA20.Enabled = on;
            buttonA21.Enabled = on;
            buttonA40.Enabled = on;
            buttonA51.Enabled = on;
            buttonA71.Enabled = on;
            buttonD20.Enabled = on;
            buttonD21.Enabled = on;
            buttonD40.Enabled = on;
            buttonD51.Enabled = on;
            buttonD71.Enabled = on;
        }


        /// <summary>
        /// Refreshes the control panel. The volume slider and the audio system label are set even
        /// with no devices; everything after the device-count test needs device 0.
        /// </summary>
        private void ShowControls()
        {
            trackBarControlVolume.Value = MasterVolume.Value;

            AudioSystem.System info = AudioSystem.Read();
            // If AudioSystem.Read returns null, the label text is set to null.
            labelAudioSystem.Text = info == null ? null : info.Name;
            if (TCPnet.DeviceList.Count == 0) return;
            TCPnet.ReadControlBits(TCPnet.DeviceList[0]);
            // Cinema mode is taken from device 0's control bits only, which were just read. It
            // drives both the On/Off label and the audio system buttons.
            Interface.CinemaMode = TCPnet.DeviceList[0].TData.CinemaMode;
            //панелька
            labelCinemaOnOff.Text = Interface.CinemaMode ? "On" : "Off";
            AudioSystemButtonSet(Interface.CinemaMode);
            Interface.SystemMute = SystemMute.Get();
            // The master mute button is red while the system is muted and light green otherwise.
            buttonMasterMute.BackColor = Interface.SystemMute ? Color.Red : Color.LightGreen;
        }

        void ActivateTab(TabState state)
        {
        }

        private void trackBar1_Scroll(object sender, EventArgs e)
        {
            int val = trackBarControlVolume.Value;
            Log.Add("- user Control-MasterVolume = " + (val / 10.0).ToString("f1"));
            // MasterVolume receives the raw slider value in tenths; only the log and the label
            // divide it by ten.
            MasterVolume.Value = val;
            // The tenths value is shown with one decimal: 50 as "5.0", 5 as "0.5", 100 as "10.0".
            label3.Text = (val / 10.0).ToString("f1");
        }

        private void trackBar1_ValueChanged(object sender, EventArgs e)
        {
            // Keeps the label in step when the slider value is changed from code, for example by
            // ShowControls, which raises no Scroll event.
            label3.Text = (trackBarControlVolume.Value / 10.0).ToString("f1");
        }

        private void buttonDeviceIP_Click(object sender, EventArgs e)
        {
            ShowDeviceIP();
        }

        private void dataGridView1_DoubleClick(object sender, EventArgs e)
        {

        }

        private void button3_Click_1(object sender, EventArgs e)
        {
            Log.Add("- user Control-StandbyOn");
            TCPnet.MakroGroupStandby(true);
        }

        private void buttonSBoff_Click(object sender, EventArgs e)
        {
            Log.Add("- user Control-StandbyOff");
            TCPnet.MakroGroupStandby(false);
        }

        private void button7_Click(object sender, EventArgs e)
        {
            TCPnet.MakroMuteAll(true);
        }

        private void button9_Click(object sender, EventArgs e)
        {
            TCPnet.MakroMuteAll(false);
        }

        private void button10_Click(object sender, EventArgs e)
        {
            Log.Add("- user Configuration-Load");
            // The filter list is cleared before adding entries so that filters from earlier
            // dialogs do not pile up. An empty file name means the dialog was cancelled.
            DOS.ClearOpenFileFiltr();
            DOS.AddOpenFileFiltr("Configration (*.cfg)", "*.cfg");
            DOS.AddOpenFileFiltr("All files (*.*)", "*.*");
            string fileName = DOS.OpenFileFiltr("Open configuration");
            if (fileName != "")
            {
                Log.Add("- user Configuration-Load from " + fileName);
                textBox6.Text = Path.GetFileName(fileName);
                // The tree view is filled from the Loaded event, not right after LoadFromFile
                // returns. Unsubscribing first keeps one handler however many files are loaded.
                FileConfig.Loaded -= LoadedHandle;
                FileConfig.Loaded += LoadedHandle;
                // The first tree node shows "Load..." until LoadedHandle replaces the tree
                // contents. The tree must already have at least one node.
                treeViewFileConfig.Nodes[0].Text = "Load...";
                FileConfig.LoadFromFile(fileName);
            }
        }

        void LoadedHandle()
        {
            // BeginInvoke posts the tree and comment update to the form's UI thread, whichever
            // thread raises Loaded, and returns without waiting.
            this.BeginInvoke(new MethodInvoker(() =>
            {
                FileConfig.ShowInTreeview(treeViewFileConfig);
                textBoxComent.Text = FileConfig.Coment;
            }));
        }

        /// <summary>
        /// Measures a busy loop: the worker thread spins until testRun goes true 20 ms after start,
        /// then increments testA for about one second. testA then holds the number of loop passes
        /// made in that time.
        /// </summary>
        void Test()
        {
            testRun = false;
            testA = 0;
            TestThread = new Thread(TestFunction);
            TestThread.Name = "Test";
            TestThread.Start();
            Thread.Sleep(20);
            testRun = true;
            Thread.Sleep(1000);
            testRun = false;
        }

        void TestFunction()
        {
            while (!testRun) ; //Дождемся команды запуска
            while (testRun) //Пока разрешена работа задачи
            {
                testA++;
            }
        }


        private void button11_Click(object sender, EventArgs e)
        {
            Log.Add("- user Configuration-Save");
            FileConfig.Save();
        }

        private void Form1_Resize(object sender, EventArgs e)
        {
            // Keeps label14 twenty pixels above half of panelEQ's height; a panel 300 pixels high
            // gives a Top of 130.
            label14.Top = panelEQ.Height / 2 - 20;
        }
        /*************************************/
        void DrawControllEventHandler(DrawControll.ChangedData changedData, int val)
        {
            Log.Add("DrawControll.ChangedData " + changedData);
            switch (changedData)
            {
                case DrawControll.ChangedData.EQdata:
                    int bandN = val;
                    foreach (EQParam param in DrawControll.ChList)
                    {

                        // A band number of 0 or more copies the drawing's active band settings
                        // into that band of each channel. It recalculates the coefficients and
                        // response and writes band Draw.ActiveBandNum to the device. A negative
                        // number writes every band instead.
                        if (bandN >= 0)
                        {
                            param.Chan.EQ.BandList[bandN].Type = Draw.BandType;
                            param.Chan.EQ.BandList[bandN].Freq(Draw.BandF);
                            param.Chan.EQ.BandList[bandN].G = Draw.BandG;
                            param.Chan.EQ.BandList[bandN].Qn = Draw.BandQn;
                            param.Chan.EQ.BandList[bandN].On = Draw.BandOn;

                            // Coefficients are recalculated before the response curve and before
                            // EQ.Update, so the device write and the redraw use the new settings.
                            param.Chan.EQ.BandList[bandN].CalculateAB_AFC();
                            param.Chan.EQ.BandList[bandN].CalcBandAFC();

                            param.Chan.EQ.Update();

                            Log.Add("Type=" + param.Chan.EQ.BandList[bandN].Type + " Freq=" + param.Chan.EQ.BandList[bandN].Freq() + " G=" + param.Chan.EQ.BandList[bandN].G + " Qn=" + param.Chan.EQ.BandList[bandN].Qn + " Q=" +
                                Equalizer.Quality(param.Chan.EQ.BandList[bandN].Qn, param.Chan.EQ.BandList[bandN].Type, 2) + " On=" + param.Chan.EQ.BandList[bandN].On);
                            TCPnet.WriteEQband(param.Device, param.Chan.Id, Draw.ActiveBandNum);
                        }
                        else
                        {   //Загружаются все настройки 
                            for (int i = 0; i < Draw.BandCount(); i++)
                            {
                                TCPnet.WriteEQband(param.Device, param.Chan.Id, i);
                            }
                        }

                    }
                    break;

                case DrawControll.ChangedData.GroupGain:
                    foreach (EQParam param in DrawControll.ChList)
                    {
                        float g = DrawControll.TextBoxGG.ValFloat;

                        Log.Add("DrawControll.ChangedData.GroupGain=" + g);
                        float CH_Gain = param.Chan.InGain.Value;

                        float old_GG = param.Chan.GroupGain.Value;
                        // CH_Gain0 is the channel's input gain without the old group gain. The new
                        // group gain is limited so that CH_Gain0 plus it stays from -80 to 6. For
                        // example, with InGain 2 and old group gain -1, CH_Gain0 is 3; a request
                        // of 5 would give 8, so g becomes 3 and InGain becomes 6.
                        float CH_Gain0 = CH_Gain - old_GG;

                        // When clamped, the text box is rewritten with the limited value, and that
                        // value is read again for the next channel in the list.
                        if (CH_Gain0 + g > 6) { g = 6 - CH_Gain0; DrawControll.TextBoxGG.ValFloat = g; }
                        if (CH_Gain0 + g < -80) { g = -80 - CH_Gain0; DrawControll.TextBoxGG.ValFloat = g; }

                        param.Chan.GroupGain.Value = g;
                        param.Chan.InGain.Value = g + CH_Gain0;

                    }
                    break;

                case DrawControll.ChangedData.PhaseInv:
                    foreach (EQParam param in DrawControll.ChList)
                    {
                        Log.Add("DrawControll.ChangedData.PhaseInv");
                        // A val of 1 turns phase inversion on; any other value turns it off.
                        param.Chan.PhaseInv.Value = val == 1 ? true : false;
                    }
                    break;
            }
        }

        /// <summary>
        /// Callback for ChList.CopyParameters. It shows the selection form modally and marks it as
        /// the active form only while it is open.
        /// </summary>
        void ChannelSouceSelectHandle()
        {
            Interface.ActiveForm = SelectEQForm;
            SelectEQForm.ShowDialog();
            Interface.ActiveForm = null;
        }

        private void tabPage7_Paint(object sender, PaintEventArgs e)
        {
            // The equalizer drawing is resized on every repaint of this tab page.
            DrawControll.Resize();
        }



        #region Экспериментальные действия для проекта
        private void button12_Click(object sender, EventArgs e)
        {
            // TryParse leaves 0 in any box that does not parse. Start and length build a direct
            // address on the EEPROM chip of device id, and the bytes that come back are logged as
            // hex.
            Int32.TryParse(textBox4.Text, out int start);           //Широковещательный или нет адрес
            Int32.TryParse(textBox5.Text, out int length);        //Некоторые команды имеют внутренние 3 байта данных в секциях Master, Control и Channel (0-7)
            Int32.TryParse(textBox18.Text, out int id);             //Адрес Младшего бита первого байта

            // The length is cast to byte, so values above 255 wrap: 300 becomes 44.
            TCPnet.Address adr = new TCPnet.Address(TCPnet.AddressMethod.Direct, start, (byte)length);
            TCPnet.Answer answer = TCPnet.ReadDevice(id, TCPnet.Chip.EEPROM_0xA0, adr);
            Log.Add("EEPROM " + Functions.BytesToHex(answer.Data));
        }
        #endregion


        /// <summary>
        /// Starts an XMEGA update for device id, then shows the update form modally until it is
        /// closed. The progress handler is removed before it is added, so one subscription remains
        /// however often this runs.
        /// </summary>
        private void UpdateXMEGA(int id)
        {
            Firmware.ProgressEvent -= UpdateForm.ProgressHandle;
            Firmware.ProgressEvent += UpdateForm.ProgressHandle;
            Firmware.XMEGA.ShowBLevent += UpdateForm.ShowBL;
            Firmware.XMEGA.Update(id);
            // UpdateFormShown is reset before ShowDialog for each run.
            Interface.UpdateFormShown = false;
            Interface.ActiveForm = UpdateForm;
            UpdateForm.ShowDialog();
            Interface.ActiveForm = null;
        }

        /// <summary>
        /// Splits a selected log line into the detail boxes by taking two-character pieces at fixed
        /// offsets after the first '&gt;'. Lines with "Send" and "Receve" use different offsets. A
        /// line that is too short throws inside the try, and the boxes already filled keep their
        /// values.
        /// </summary>
        private void listBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (listBox1.SelectedIndex < 0) return;
            string str = listBox1.Items[listBox1.SelectedIndex].ToString();
            // Only these five boxes are cleared; textBox19, textBox25 and textBox26 keep text from
            // an earlier "Receve" line until another one fills them.
            textBox20.Text = textBox21.Text = textBox22.Text = textBox23.Text = textBox24.Text = "";
            int index = 0;

            if (str.IndexOf("Send") >= 0)
            {
                try
                {
                    index = str.IndexOf(">");
                    textBox20.Text = Functions.Str2ToByte(str.Substring(index + 26, 2)).ToString();
                    textBox21.Text = System.Text.Encoding.UTF8.GetString((new byte[] { Functions.Str2ToByte(str.Substring(index + 29, 2)) }));
                    textBox22.Text = str.Substring(index + 38, 2); ;
                    textBox23.Text = str.Substring(index + 41, 2); ;
                    textBox23.Text += str.Substring(index + 44, 2); ;
                    textBox24.Text = str.Substring(index + 35, 2);
                }
                catch { }
            }
            if (str.IndexOf("Receve") >= 0)
            {
                try
                {
                    index = str.IndexOf(">");
                    textBox20.Text = Functions.Str2ToByte(str.Substring(index + 26, 2)).ToString();
                    textBox21.Text = System.Text.Encoding.UTF8.GetString((new byte[] { Functions.Str2ToByte(str.Substring(index + 56, 2)) }));
                    textBox19.Text = str.Substring(index + 32, 2); ;
                    textBox25.Text = str.Substring(index + 35, 2); ;
                    textBox24.Text = str.Substring(index + 62, 2);
                    textBox26.Text = str.Substring(index + 38, 17);

                }
                catch { }
            }
        }

        private void button19_Click(object sender, EventArgs e)
        {
            SaveFileDialog saveDlg = new SaveFileDialog();
            saveDlg.Filter = "Config files (*.txt)|*.txt|All files (*.*)|*.*";
            saveDlg.Title = "Save Log to text file";
            saveDlg.FileName = "Log.txt";
            if (saveDlg.ShowDialog() == DialogResult.OK)
                DOS.SaveToFile(saveDlg.FileName, listBox1.Items.OfType<string>().ToArray(), false);
        }


        private void button22_Click(object sender, EventArgs e)
        {
            Log.Add("- user Update");
            // The update action buttons stay disabled until ButtonStatus sees a ticked checkbox.
            button23.Enabled = button29.Enabled = false;
            Interface.ConnectionCancel = false;
            if (!TCPnet.Connect(Interface.AmpIp))
            {
                Log.Show("Can't connect to IP:" + Interface.AmpIp);
                return;
            }
            // For TDC amplifiers, device 0 is added to the device list if it is missing before the
            // updater starts.
            if (Interface.AmpType == AmpTypes.TDC)
            {
                CheckTDCDevice(0);
            }

            ConnectToUpdater();
        }

        /// <summary>
        /// Adds a device entry with an empty passport at the given id, using the amplifier IP. An
        /// id already in the list is left as it is, so calling this twice adds no duplicate.
        /// </summary>
        void CheckTDCDevice(int id)
        {
            if (!TCPnet.DeviceList.ContainsKey(id))
            {
                TCPnet.Device d = new TCPnet.Device();
                d.Pasport = new TCPnet.PasportClass();
                d.Id = id;
                d.IP = Interface.AmpIp;
                TCPnet.DeviceList.Add(id, d);
            }
        }


        void ConnectToUpdater()
        {
            // Removing before adding keeps a single FillUpgradeTab subscription however many times
            // the update search is started.
            Firmware.Update.OnDataUpdated -= FillUpgradeTab;
            Firmware.Update.OnDataUpdated += FillUpgradeTab;
            Firmware.Update.FindUpdatesHandle();
        }

        /// <summary>
        /// Rebuilds the update table from AmpDict each time the updater reports new data; n is not
        /// used. Missing builds become Build.Empty so that comparing and printing them cannot meet
        /// null.
        /// </summary>
        void FillUpgradeTab(int n)
        {
            dataGridUpdate.Rows.Clear();
            DataGridViewCellStyle cs = new DataGridViewCellStyle();
            cs.BackColor = Color.LimeGreen;

            foreach (Firmware.AMP update in Firmware.Update.AmpDict.Values)
            {
                if (update.MegaBuild == null) update.MegaBuild = Build.Empty;  //XMEGA может не отвечать
                if (update.MegaNewBuild == null) update.MegaNewBuild = Build.Empty;

                if (update.AdauBuild == null) update.AdauBuild = Build.Empty;  //AdAu может не отвечать
                if (update.AdauNewBuild == null) update.AdauNewBuild = Build.Empty;
                
                // When the installed build is newer than the offered one, the offered build is
                // shown as Empty. This keeps the row from being highlighted as an update unless
                // MegaNewBuildFound is set.
                if (update.MegaBuild > update.MegaNewBuild)
                    update.MegaNewBuild = Build.Empty; 

                // The row array fills columns 0 to 9, with null in column 6. Columns 6 and 10 are
                // painted lime green when a newer build exists, and they are the columns that
                // CellClick treats as checkboxes.
                object[] row = { update.Id, update.Model, Functions.BytesToHex(update.Serial), update.MegaVer_pas, update.MegaBuild.ToString(), update.MegaNewBuild.ToString(), null, update.AdauVer, update.AdauBuild.ToString(), update.AdauNewBuild.ToString() };
                dataGridUpdate.Rows.Add(row);

                int lastIndex = dataGridUpdate.RowCount - 1;
                if ((update.MegaBuild < update.MegaNewBuild)||(update.MegaNewBuildFound)) dataGridUpdate[6, lastIndex].Style = cs;
                if (update.AdauBuild < update.AdauNewBuild) dataGridUpdate[10, lastIndex].Style = cs;
            }
            SortOff(dataGridUpdate);
        }


        private void buttonUp_Click(object sender, EventArgs e)
        {
            Log.Add("- user Update-Selected");
            foreach (DataGridViewRow i in dataGridUpdate.Rows)
            {
                object temp1 = i.Cells["CPupdate"].Value;
                object temp2 = i.Cells["APupdate"].Value;
            }
            foreach (DataGridViewRow i in dataGridUpdate.Rows)
            {
                // Each row's Id cell must hold an int that is a key of AmpDict, since the lookup
                // uses it directly. An unticked checkbox, whether null or false, clears the update
                // flag.
                int id = (int)i.Cells["Id"].Value;
                object _CP = i.Cells["CPupdate"].Value;
                Firmware.Update.AmpDict[id].MegaUpdate = (_CP != null && (bool)_CP);
                // HWupdate and FWupdate are OR-ed here; the updater resets them when its run ends.
                Firmware.Update.HWupdate |= Firmware.Update.AmpDict[id].MegaUpdate;

                object _AP = i.Cells["APupdate"].Value;
                Firmware.Update.AmpDict[id].AdauUpdate = (_AP != null && (bool)_AP);
                Firmware.Update.FWupdate |= Firmware.Update.AmpDict[id].AdauUpdate;
            }

            // The update starts only after the user confirms; the flags above are already stored
            // in AmpDict either way.
            if (MessageBox.Show("Update the selected amplifier?", "Warning !", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                Firmware.ProgressEvent -= UpdateForm.ProgressHandle;
                Firmware.ProgressEvent += UpdateForm.ProgressHandle;
                Firmware.Update.StartFromUpdateTable();
                Interface.ActiveForm = UpdateForm;
                UpdateForm.ShowDialog();
                Interface.ActiveForm = null;
            }
        }

        private void button24_Click(object sender, EventArgs e)
        {
            Log.Add("- user Update-Restore-CP-FW");
            //Если этот адрес модифицируется при прошивке, то обратный доступ после завершения будет по новому адресу
            Interface.UpdateForm = UpdateForm;
            TCPnet.PCconOn = false;
            int id = -1;
            // TryParse sets id to 0 when it fails, so an empty box is caught by the text test. The
            // KeyPress handler lets only digits and backspace into this box.
            Int32.TryParse(textBox28.Text, out id);

            if (id == -1 || textBox28.Text == "")
            {
                MessageBox.Show("Wrong ID.", "Error !");
                return;
            }

            if (MessageBox.Show("RESTORE amplifier with ID=" + id + " ?", "Warning !", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                UpdateXMEGA(id);
            }
        }

        private void button5_Click(object sender, EventArgs e)
        {
            // The list is locked while it is replaced with a snapshot of the firmware log.
            lock (listBox1)
            {
                listBox1.Items.Clear();
                listBox1.Items.AddRange(Firmware.Log.ToArray());
            }
        }

        /// <summary>
        /// Enables both update action buttons if any row has a ticked CPupdate or APupdate cell;
        /// null counts as unticked.
        /// </summary>
        void ButtonStatus()
        {
            bool start = false;
            foreach (DataGridViewRow i in dataGridUpdate.Rows)
            {
                int id = (int)i.Cells["Id"].Value;
                object _CP = i.Cells["CPupdate"].Value;
                start |= (_CP != null && (bool)_CP);
                object _AP = i.Cells["APupdate"].Value;
                start |= (_AP != null && (bool)_AP);
            }
            button23.Enabled = start;
            button29.Enabled = start;
        }

        private void dataGrid_update_MouseUp(object sender, MouseEventArgs e)
        {
            try
            {
                // The current cell is moved to the top-left cell after a click. With no rows,
                // Rows[0] throws and the exception is swallowed.
                dataGridUpdate.CurrentCell = dataGridUpdate.Rows[0].Cells[0];
            }
            catch { }
            dataGridUpdate.ClearSelection();
        }

        private void dataGrid_update_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            ButtonStatus();
        }

        private void textBox28_KeyPress(object sender, KeyPressEventArgs e)
        {
            char ch = e.KeyChar;
            // Only digits and backspace, character code 8, reach the box; all other keys are
            // swallowed.
            if (!Char.IsDigit(ch) && ch != 8)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// A click in column 6 or 10 first unticks every CPupdate and APupdate cell in the table.
        /// The clicked cell is then ticked, unless the cell to its left shows Build.Empty's text.
        /// </summary>
        private void dataGrid_update_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            Point p = new Point(e.ColumnIndex, e.RowIndex);
            int y = e.RowIndex;
            if (p.X == 6 || p.X == 10)
            {
                foreach (DataGridViewRow i2 in dataGridUpdate.Rows)
                {
                    i2.Cells["CPupdate"].Value = false;
                    i2.Cells["APupdate"].Value = false;
                }
                // Column 6 or 10 already makes X non-negative; the Y test skips header clicks,
                // where RowIndex is -1.
                if (p.X >= 0 && p.Y >= 0)
                {
                    // The left neighbour is column 5 or 9, the new build column. An empty new
                    // build means nothing to install, so the box stays unticked.
                    if ((string)dataGridUpdate[p.X - 1, y].Value == Build.Empty.ToString())
                    {
                        dataGridUpdate[p.X, p.Y].Value = false;
                        return;
                    }
                    else { dataGridUpdate[p.X, p.Y].Value = true; }
                }
            }
        }

        private void radioButton1_CheckedChanged(object sender, EventArgs e)
        {
            Log.Add("- user Control-SystemUnit-Metric");
            // Switching radio buttons raises both handlers. Each one writes a value matching the
            // checked state, so both leave the same unit and log their own message.
            AppConfig.Data.SystemUnit = radioButton1.Checked ? SystemUnits.Metric : SystemUnits.Imperial;
        }

        private void radioButton2_CheckedChanged(object sender, EventArgs e)
        {
            Log.Add("- user Control-SystemUnit-Imperial");
            AppConfig.Data.SystemUnit = radioButton2.Checked ? SystemUnits.Imperial : SystemUnits.Metric;
        }

        private void button29_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("Restore the parameters of the amplifier from a file saved earlier?", "Warning!", MessageBoxButtons.YesNo) == DialogResult.No)
                return;


            OpenFileDialog openDlg = new OpenFileDialog();
            openDlg.Title = "Load parameters";
            openDlg.Filter = "Backup files (*.bac)|*.bac|All files (*.*)|*.*";
            if (openDlg.ShowDialog() != DialogResult.OK) return;

            // Every row gets the same backup file name; only rows with APupdate ticked are marked
            // for restore.
            foreach (DataGridViewRow i in dataGridUpdate.Rows)
            {
                int id = (int)i.Cells["Id"].Value;
                object temp = i.Cells["APupdate"].Value;
                Firmware.Update.AmpDict[id].AdauRestore = (temp != null && (bool)temp);
                Firmware.Update.AmpDict[id].AdauFileName = openDlg.FileName;
            }

            Firmware.ProgressEvent -= UpdateForm.ProgressHandle;
            Firmware.ProgressEvent += UpdateForm.ProgressHandle;
            Firmware.Update.RestoreParameters();
            Interface.ActiveForm = UpdateForm;
            UpdateForm.ShowDialog();
            Interface.ActiveForm = null;
        }


        //------------- Индикаторы навигации -----------------------//
        private void SectionNetwork_Click(object sender, EventArgs e)
        {
            ActivateNetwork();
        }

        /// <summary>
        /// Returns the form to the network search state: the other section buttons are greyed out,
        /// the network button is highlighted, and the device list is emptied. The connection and
        /// loading flags are also cleared.
        /// </summary>
        public void ActivateNetwork()
        {
            Log.Add("- user Network");

            Generator.CheckOff();
            Interface.ActivateSection(Interface.Sections.Network);
            ButtonDisable(buttonRoom);

            ButtonDisable(buttonMaping);

            ButtonDisable(buttonControl);
            ButtonDisable(buttonEQ);
            ButtonActivate(buttonNetwork);

            TCPnet.PCconOn = false;
            // The device list is cleared under its own lock.
            lock (TCPnet.DeviceList)
                TCPnet.DeviceList.Clear();
            Interface.ChannelSourceSelection = false;
            Interface.PasportLoaded = false;
            Interface.ConnectedToGroup = false;
            toolStripStatusLabel1.Text = "Not connected";
            Hint = "Click ''Search'' to update amplifier list.";
            tabControl1.SelectTab((int)MainTabs.tabSearch);
        }

        private void buttonRoom_Click(object sender, EventArgs e)
        {
            ConnectToGroup();
        }

        void ButtonShow(Button button)
        {
            button.Visible = true;
        }
        void ButtonEnable(Button button)
        {
            button.Enabled = true;
            button.BackColor = Interface.Colors.ButtonBack;
            button.ForeColor = Interface.Colors.ButtonText;
        }

        void ButtonDisable(Button button)
        {
            button.Enabled = false;
            button.BackColor = Interface.Colors.ButtonBack;
            button.ForeColor = Color.Gray;
        }

        /// <summary>
        /// Resets every navigation button to the normal background, then marks the given one in
        /// gold, so only one stays highlighted.
        /// </summary>
        void ButtonActivate(Button button)
        {
            buttonNetwork.BackColor = Interface.Colors.ButtonBack;
            buttonRoom.BackColor = Interface.Colors.ButtonBack;
            buttonMaping.BackColor = Interface.Colors.ButtonBack;
            buttonControl.BackColor = Interface.Colors.ButtonBack;
            buttonEQ.BackColor = Interface.Colors.ButtonBack;
            buttonUpdate.BackColor = Interface.Colors.ButtonBack;
            buttonConfig.BackColor = Interface.Colors.ButtonBack;
            buttonDebug.BackColor = Interface.Colors.ButtonBack;
            buttonTest.BackColor = Interface.Colors.ButtonBack;

            buttonWizard.BackColor = Interface.Colors.ButtonBack;
            button.BackColor = Color.Gold;
        }

        /// <summary>
        /// Подсветить нужную кнопку в Wizard Tab
        /// </summary>
        /// <param name="button"></param>
        void WizardButtonActivate(Button button)
        {
            buttonWHall.BackColor = Interface.Colors.ButtonBack;
            buttonWSpeakers.BackColor = Interface.Colors.ButtonBack;
            buttonWConnections.BackColor = Interface.Colors.ButtonBack;
            buttonWOnLine.BackColor = Interface.Colors.ButtonBack;
            buttonWRack.BackColor = Interface.Colors.ButtonBack;
            button.BackColor = Color.Gold;
        }

        private void buttonMaping_Click(object sender, EventArgs e)
        {
            ActivateMaping();
        }
    }
}
