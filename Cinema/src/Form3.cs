/*
 * Shows and edits one amplifier, dev, which must be set before the form is shown. On Shown the
 * form fills from dev, loads the generator, subscribes to Terminal and starts it. Each terminal
 * answer is marshalled to the UI thread and redrawn by ShowState. Preset buttons act on dev
 * through Presets and then call FillPresets to redraw the lists. Save sends only the fields that
 * differ from dev. Closing unsubscribes, stops Terminal and raises FormClosedEvent.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Cinema
{
    /// <summary>
    /// One amplifier of the group: its identity; alias, channel types, names and presets, saved with
    /// TCPnet.SaveDevice; the presets stored in it; its live state from Terminal; its test tone.
    /// Closing it lets Form1 refill its grids.
    /// </summary>
    public partial class Form3 : Form
    {
        public delegate void FormClosedDelegate();
        /// <summary>
        /// Raised last in Form3_FormClosed, after Terminal has stopped.
        /// </summary>
        public event FormClosedDelegate FormClosedEvent;

        /// <summary>
        /// Read without a null check in Form3_Shown, so the caller assigns it before Show.
        /// </summary>
        public TCPnet.Device dev;

        /// <summary>
        /// Index 0 of each per-channel array is the first channel and index 1 the second, matching
        /// dev.CL and Presets.Channels.
        /// </summary>
        private ComboBox[] types, presets;
        private TextBox[] names;
        /// <summary>
        /// Each row is in cascade order (type, model, impedance, connection, range), so a box's
        /// position equals its index in the items array of
        /// comboBoxSpeaker_SelectionChangeCommitted.
        /// </summary>
        private ComboBox[][] speakers;
        private CheckBox[] mutes;
        private VolumeIndicator[] levels;
        private VolumeControl volume;

        public Form3()
        {
            InitializeComponent();
            types = new[] { comboBoxType0, comboBoxType1 };
            names = new[] { textBoxName0, textBoxName1 };
            presets = new[] { comboBoxPreset0, comboBoxPreset1 };
            speakers = new[]
            {
                new[] { comboBoxSpType0, comboBoxSpModel0, comboBoxSpImp0, comboBoxSpCon0, comboBoxSpRange0 },
                new[] { comboBoxSpType1, comboBoxSpModel1, comboBoxSpImp1, comboBoxSpCon1, comboBoxSpRange1 }
            };
            mutes = new[] { checkBoxMute0, checkBoxMute1 };
            levels = new[] { new VolumeIndicator(panelLevel0), new VolumeIndicator(panelLevel1) };
            foreach (var c in types)
                c.Items.AddRange(ChannelTypes.BaseTypesArray);
            foreach (var l in levels)
                l.Vertical = false;
            // The slider image is a dim gray strip as wide as the panel and 8 pixels high.
            Bitmap slider = new Bitmap(panelVolume.Width, 8);
            Graphics.FromImage(slider).Clear(Color.DimGray);
            volume = new VolumeControl(panelVolume, slider);
            // The test tone level runs from -41 to 0 dB.
            volume.Minimum = -41;
            volume.Maximum = 0;
            volume.Scroll += volume_Scroll;
        }

        private void Form3_Shown(object sender, EventArgs e)
        {
            labelInfo.Text = "Model: " + dev.Model + "     HW: " + dev.Pasport.Hw + "     FW: " + dev.Pasport.Fw +
                "\r\nSerial: " + Functions.BytesToHex(dev.Pasport.Serial) + "     ID: " + dev.Id;
            textBoxAlias.Text = dev.Alias;
            for (int c = 0; c < 2; c++)
            {
                types[c].SelectedItem = dev.CL[c].Type;
                names[c].Text = dev.CL[c].Name;
                // The cascade for this channel is filled only after AmpModel is set to this
                // amplifier's model.
                Presets.Channels[c].AmpModel = dev.Model;
                // All five boxes are cleared but only the type box is filled; the others fill as
                // earlier choices are made.
                foreach (var box in speakers[c])
                    box.Items.Clear();
                speakers[c][0].Items.AddRange(Presets.Channels[c].Type.List);
            }
            FillPresets();
            // Load leaves the generator off with the level and frequency stored in the amplifier.
            dev.Generator.Load();
            // This matches the generator, which Load leaves off.
            radioButtonOff.Checked = true;
            volume.Value = dev.Generator.GetVolume();
            labelVolume.Text = volume.Value + " dB";
            // Subscribing before Start means an answer that arrives right after Start still
            // reaches ShowState.
            Terminal.DataRecevedEvent += Terminal_DataReceved;
            Terminal.Start(dev);
        }

        private void Form3_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Unsubscribing first stops a late answer from calling BeginInvoke on the closing
            // form.
            Terminal.DataRecevedEvent -= Terminal_DataReceved;
            Terminal.Stop();
            FormClosedEvent?.Invoke();
        }

        /// <summary>
        /// The slot list, and the channels' preset boxes: the names stored in the amplifier, each
        /// channel on its own preset.
        /// </summary>
        private void FillPresets()
        {
            // This keeps the current slot selected across the refill; no selection (-1) becomes
            // slot 0.
            int n = Math.Max(0, listBoxPresets.SelectedIndex);
            listBoxPresets.Items.Clear();
            for (int i = 0; i < dev.PresetNames.Count; i++)
                listBoxPresets.Items.Add(i + ": " + dev.PresetNames[i]);
            listBoxPresets.SelectedIndex = n;
            for (int c = 0; c < 2; c++)
            {
                presets[c].Items.Clear();
                // Distinct lists a name held in several slots only once.
                presets[c].Items.AddRange(dev.PresetNames.Distinct().ToArray());
                presets[c].SelectedItem = Presets.GetPresetName(dev.CL[c]);
            }
            // Paste is offered only while Presets.PresetData is Good, for example after a
            // successful Copy.
            buttonPaste0.Enabled = buttonPaste1.Enabled = Presets.PresetData.Good;
        }

        /// <summary>
        /// A speaker is chosen along the Presets.Channels cascade: type, model, impedance,
        /// connection, range; the range gives the channel's preset name.
        /// </summary>
        private void comboBoxSpeaker_SelectionChangeCommitted(object sender, EventArgs e)
        {
            // The sender's row gives the channel, and its position in the row gives the cascade
            // level n (0 to 4).
            int c = speakers[0].Contains(sender) ? 0 : 1;
            int n = Array.IndexOf(speakers[c], sender);
            Presets.Channel ch = Presets.Channels[c];
            Presets.PCitem[] items = { ch.Type, ch.Model, ch.Imp, ch.Conn, ch.Range };
            items[n].Value = (string)speakers[c][n].SelectedItem;
            // Later choices depend on earlier ones, so every later box is emptied. For example, a
            // new model (n = 1) clears impedance, connection and range.
            for (int i = n + 1; i < 5; i++)
                speakers[c][i].Items.Clear();
            // For n from 0 to 3, only the next box is filled; items[4] is ch.Range, so the n == 3
            // branch fills the same list.
            if (n < 3)
                speakers[c][n + 1].Items.AddRange(items[n + 1].List);
            if (n == 3)
                speakers[c][4].Items.AddRange(ch.Range.List);
            if (n == 4)
            {
                // A full speaker choice gives a preset name. It is added to the box if the
                // amplifier has no preset of that name, so it can be saved.
                string name = ch.PresetName();
                if (!presets[c].Items.Contains(name))
                    presets[c].Items.Add(name);
                presets[c].SelectedItem = name;
            }
        }

        private void buttonSave_Click(object sender, EventArgs e)
        {
            var changes = new TCPnet.DeviceChanges();
            changes.Device = dev;
            changes.Alias = textBoxAlias.Text;
            // Each New flag is true only when the form's value differs from the one the device
            // holds. An unchanged alias gives NewAlias false.
            changes.NewAlias = changes.Alias != dev.Alias;
            changes.Ch0Type = comboBoxType0.Text;
            changes.NewCh0Type = changes.Ch0Type != dev.CL[0].Type;
            changes.Ch0Name = textBoxName0.Text;
            changes.NewCh0Name = changes.Ch0Name != dev.CL[0].Name;
            changes.Ch0PresetName = comboBoxPreset0.Text;
            changes.NewCh0PresetName = changes.Ch0PresetName != Presets.GetPresetName(dev.CL[0]);
            changes.Ch1Type = comboBoxType1.Text;
            changes.NewCh1Type = changes.Ch1Type != dev.CL[1].Type;
            changes.Ch1Name = textBoxName1.Text;
            changes.NewCh1Name = changes.Ch1Name != dev.CL[1].Name;
            changes.Ch1PresetName = comboBoxPreset1.Text;
            changes.NewCh1PresetName = changes.Ch1PresetName != Presets.GetPresetName(dev.CL[1]);
            // A preset is looked up only when the name changed. If none is found, the speaker
            // fields of changes stay unset.
            Presets.Preset p0 = changes.NewCh0PresetName ? Presets.GetPresetByName(changes.Ch0PresetName, 0) : null;
            if (p0 != null)
            {
                changes.Speaker0 = p0.Speaker;
                changes.Imp0 = p0.Impedance;
                changes.Conn0 = p0.Connection;
                changes.Way_Range0 = p0.Range;
            }
            Presets.Preset p1 = changes.NewCh1PresetName ? Presets.GetPresetByName(changes.Ch1PresetName, 0) : null;
            if (p1 != null)
            {
                changes.Speaker1 = p1.Speaker;
                changes.Imp1 = p1.Impedance;
                changes.Conn1 = p1.Connection;
                changes.Way_Range1 = p1.Range;
            }
            // Close on success also runs the FormClosed cleanup. On failure the form stays open
            // and the preset lists are refreshed from dev.
            if (TCPnet.SaveDevice(changes))
                Close();
            else
            {
                Log.Show("Error. The amplifier did not take all changes.");
                FillPresets();
            }
        }

        private void buttonClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void buttonLoad_Click(object sender, EventArgs e)
        {
            // The chosen files load starting at the slot that PresetFreeN gives.
            Presets.LoadPresetFromFileList(dev, Presets.OpenPresetFiles(), Presets.PresetFreeN(dev), false);
            FillPresets();
        }

        private void buttonSaveFile_Click(object sender, EventArgs e)
        {
            int n = listBoxPresets.SelectedIndex;
            // The suggested file name is the preset name followed by the model.
            string fileName = Presets.SavePresetFile(dev.PresetNames[n] + dev.Model);
            // A cancelled dialog is reported as the text of ExitStatus.CancelByUser, so the check
            // compares strings.
            if (fileName == ExitStatus.CancelByUser.ToString())
                return;
            Log.Show("Save preset " + dev.PresetNames[n] + " to file: " + Presets.SavePresetToFile(dev, n, fileName));
        }

        private void buttonCopy_Click(object sender, EventArgs e)
        {
            // Copy reads the selected slot into Presets.PresetData; the refill then enables the
            // Paste buttons if it is Good.
            ExitStatus es = Presets.Copy(dev, listBoxPresets.SelectedIndex);
            if (es != ExitStatus.Ok)
                Log.Show("Copy preset: " + es);
            FillPresets();
        }

        private void buttonPaste_Click(object sender, EventArgs e)
        {
            // The Paste button that was clicked picks the target channel.
            ExitStatus es = Presets.Paste(dev, sender == buttonPaste0 ? 0 : 1);
            if (es != ExitStatus.Ok)
                Log.Show("Paste preset " + Presets.PresetData.Name + ": " + es);
            FillPresets();
        }

        private void buttonDelete_Click(object sender, EventArgs e)
        {
            Presets.Delete(dev, listBoxPresets.SelectedIndex);
            FillPresets();
        }

        /// <summary>
        /// Comes on the Terminal's thread, once per terminal answer.
        /// </summary>
        private void Terminal_DataReceved(TCPnet.Device device)
        {
            // BeginInvoke queues ShowState on the UI thread and returns at once. ShowState reads
            // dev, not the device argument.
            BeginInvoke((MethodInvoker)ShowState);
        }

        /// <summary>
        /// Voltage and current are the amplifier's readings (ADC counts, 12 bit, so 4095 is a full
        /// meter); a channel below its threshold averages negative and shows 0.
        /// </summary>
        private void ShowState()
        {
            Terminal.Data t = dev.TData;
            for (int c = 0; c < 2; c++)
            {
                // The average is scaled to 0-100 and clamped. For example, 2048 gives 2048 * 100 /
                // 4095 = 50, and a negative average gives 0.
                levels[c].Value = Math.Min(100, Math.Max(0, (int)(dev.CL[c].V.Average() * 100 / 4095)));
                mutes[c].Checked = dev.CL[c].Mute;
            }
            // Voltage and current are clamped at 0 and shown without decimals. Temperature is not
            // clamped, and Signal shows + or -.
            labelState.Text = string.Format("Ch1: U {0:0}  I {1:0}      Ch2: U {2:0}  I {3:0}      T {4:0} °C      Signal {5}",
                Math.Max(0, dev.CL[0].V.Average()), Math.Max(0, dev.CL[0].I.Average()), Math.Max(0, dev.CL[1].V.Average()),
                Math.Max(0, dev.CL[1].I.Average()), t.T.Average(), t.Signal.Value ? "+" : "-");
            // These boxes are rewritten on every answer, so a switch the amplifier did not take
            // reverts on the next one.
            checkBoxStandby.Checked = t.Standby.Value;
            checkBoxLed1.Checked = t.Led1.Value;
            checkBoxLed2.Checked = t.Led2.Value;
            checkBoxEnergySave.Checked = t.EnergySave.Value;
            checkBoxSleep.Checked = t.Sleep.Value;
        }

        /// <summary>
        /// Each switch goes to the amplifier at once through its Terminal.Data element.
        /// </summary>
        private void checkBoxState_Click(object sender, EventArgs e)
        {
            // By the time Click fires, Checked already holds the new state.
            bool on = ((CheckBox)sender).Checked;
            if (sender == checkBoxMute0 || sender == checkBoxMute1)
                dev.CL[Array.IndexOf(mutes, sender)].Mute = on;
            if (sender == checkBoxStandby)
                dev.TData.Standby.Value = on;
            if (sender == checkBoxLed1)
                dev.TData.Led1.Value = on;
            if (sender == checkBoxLed2)
                dev.TData.Led2.Value = on;
            if (sender == checkBoxEnergySave)
                dev.TData.EnergySave.Value = on;
            if (sender == checkBoxSleep)
                dev.TData.Sleep.Value = on;
        }

        private void radioButtonTone_Click(object sender, EventArgs e)
        {
            if (sender == radioButtonOff)
                dev.Generator.Off();
            else
                dev.Generator.SinusOn((int)(TCPnet.Generate)((RadioButton)sender).Tag, volume.Value);
        }

        private void volume_Scroll(object sender, EventArgs e)
        {
            labelVolume.Text = volume.Value + " dB";
            // The level is sent only when it differs from the generator's, so a scroll that keeps
            // the same value sends nothing.
            if (volume.Value != dev.Generator.GetVolume())
                dev.Generator.SetVolume(volume.Value);
        }
    }
}
