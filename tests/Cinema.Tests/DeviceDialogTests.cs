/*
 * Drives the amplifier dialog (Form3) of the running program that AppHost hosts, with FakeAmp
 * amplifiers answering, and checks what reaches their EEPROM, Xmega and DSP memory. Each test
 * connects first, either through Fresh, which also sets the amplifiers' memory, or through
 * app.Connect. It then opens the dialog by double-clicking a grid row with Open and shuts it with
 * Close or with a button that closes it. Open keeps the IAsyncResult of the posted double-click in
 * a field, and Close and the save tests wait on it, so Open must come before either. Body, Put,
 * Slot and PresetFile build and read back the preset images that the tests compare.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using FakeAmp;
using Xunit;

namespace Cinema.Tests
{
    /// <summary>The device dialog (Form3) against the stand-in: opening, saving, presets, live state, test tone.</summary>
    [Collection("App")]
    public class DeviceDialogTests
    {
        /// <summary>
        /// The same host instance comes into every class of the App collection through the
        /// constructor, so these tests run one after another against one program.
        /// </summary>
        private readonly AppHost app;
        private Form3 dialog;
        private IAsyncResult opened;
        private string file;

        public DeviceDialogTests(AppHost app)
        {
            this.app = app;
        }

        /// <summary>
        /// A new stand-in, its amplifiers' memory set by prepare, and the program connected to it
        /// by its address (the Connect button), which needs no search.
        /// </summary>
        private void Fresh(Action<Amplifier, Amplifier> prepare = null)
        {
            // StartAmps runs first so that prepare writes into the amplifiers the program then
            // connects to. Holding Sync keeps prepare's writes from mixing with the amplifiers'
            // answers.
            app.StartAmps();
            lock (app.Amps.Sync)
                prepare?.Invoke(app.Amps.Amplifiers[0], app.Amps.Amplifiers[1]);
            // Typing the address and pressing Connect skips the search. The wait ends only when
            // the group is connected and no read is running, so the dialog later shows what
            // prepare wrote.
            app.Click("buttonNetwork");
            app.Ui(() => app.Get<ComboBox>("comboBoxIP").Text = AppHost.Ip);
            app.Click("buttonConnect");
            AppHost.WaitFor(() => Interface.ConnectedToGroup && !Interface.ReadingData);
        }

        /// <summary>
        /// Byte 0 holds the name's length and the ASCII name follows from byte 1. Bytes 11 on hold
        /// i*7 cut to a byte, so two images differ only by name. For "H8OLD 8F": b[0]=8, the name
        /// is in bytes 1..8, bytes 9..10 are zero, b[11]=77 and b[40]=24 (280 mod 256).
        /// </summary>
        private static byte[] Body(string name)
        {
            var b = new byte[Amplifier.PresetSize];
            for (int i = 11; i < b.Length; i++)
                b[i] = (byte)(i * 7);
            b[0] = (byte)name.Length;
            Encoding.ASCII.GetBytes(name).CopyTo(b, 1);
            return b;
        }

        /// <summary>
        /// Writes the image straight into EEPROM at the slot's offset from AddrPresets. Callers run
        /// inside Fresh's prepare, which holds Sync.
        /// </summary>
        private static void Put(Amplifier a, int slot, string name)
        {
            Body(name).CopyTo(a.Eeprom, Amplifier.AddrPresets + Amplifier.PresetSize * slot);
        }

        /// <summary>
        /// Reads back from the same offset that Put writes, so the two compare directly.
        /// </summary>
        private byte[] Slot(int amp, int slot)
        {
            return app.Mem(amp, a => a.Eeprom, Amplifier.AddrPresets + Amplifier.PresetSize * slot, Amplifier.PresetSize);
        }

        /// <summary>A .prst file as the program reads it: model, FW, build, then the preset body.</summary>
        private static string PresetFile(string path, string name, string model = "DC600")
        {
            // The model is a length-prefixed string from byte 0, byte 11 is set to 2, and the
            // image starts at byte 42, so it can take at most 331 bytes. The save-to-file test
            // checks the program's own file at these same offsets.
            var d = new byte[373];
            d[0] = (byte)model.Length;
            Encoding.ASCII.GetBytes(model).CopyTo(d, 1);
            d[11] = 2;
            Body(name).CopyTo(d, 42);
            File.WriteAllBytes(path, d);
            return path;
        }

        /// <summary>Double-clicks a row of a grid, as the user does, and waits for the dialog to be up.</summary>
        private Form3 Open(string grid, int row)
        {
            // The current cell is set before the double-click so the handler sees the chosen row.
            dialog = app.Get<Form3>("EditDeviceForm");
            DataGridView g = app.Get<DataGridView>(grid);
            app.Ui(() => g.CurrentCell = g[0, row]);
            // The double-click handler does not return while the dialog is up, so it is posted
            // with BeginInvoke, and opened completes only once the dialog closes. The room grid
            // reacts to a cell double-click with its row; the mapping grids react to a plain
            // double-click on their current cell.
            opened = app.Form.BeginInvoke((Action)(() =>
            {
                if (grid == "dataGridRoom")
                    app.Raise(grid, "OnCellDoubleClick", new DataGridViewCellEventArgs(0, row));
                else
                    app.Raise(grid, "OnDoubleClick");
            }));
            AppHost.WaitFor(() => app.Ui(() => dialog.Visible) && Terminal.TermOn);
            return dialog;
        }

        private T C<T>(string name) where T : Control
        {
            // Find with true searches nested containers, and [0] throws when no control has that
            // name, so a renamed control fails the test at once.
            return app.Ui(() => (T)dialog.Controls.Find(name, true)[0]);
        }

        private void Click(string name)
        {
            app.Raise(C<Control>(name), "OnClick");
        }

        private void Close()
        {
            // Waiting on opened makes sure the posted double-click has returned before the next
            // Open posts another one.
            Click("buttonClose");
            AppHost.WaitFor(() => opened.IsCompleted);
        }

        private string[] MessagesAfter(int n)
        {
            // The list is read under its own lock and copied with ToArray, so the result stays
            // fixed while messages keep arriving.
            lock (app.Messages)
                return app.Messages.Skip(n).ToArray();
        }

        private int Level(int ch)
        {
            // Reads the private levels array by reflection on the UI thread and returns the meter
            // value of channel ch.
            return app.Ui(() => ((VolumeIndicator[])typeof(Form3).GetField("levels", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog))[ch].Value);
        }

        [Fact]
        public void OpensFromEachGridForItsAmplifierAndRefreshesThroughOneHandler()
        {
            // Unlike Fresh, app.Connect leaves the amplifiers' memory as it is. Row 1 of the room
            // grid, row 3 of the cinema map and row 2 of the common map all belong to amplifier 1.
            app.Connect();
            app.Click("buttonRoom");
            Assert.Equal(1, Open("dataGridRoom", 1).dev.Id);
            Close();
            app.Click("buttonControl");
            app.Click("buttonCinemaOn");
            app.Click("buttonMaping");
            Assert.Equal(1, Open("dataGridMapCinema", 3).dev.Id);
            Close();
            app.Click("buttonControl");
            app.Click("buttonCinemaOff");
            app.Click("buttonMaping");
            Assert.Equal(1, Open("dataGridMapCommon", 2).dev.Id);
            Close();
            // All three opens use the same Form3, so a single FormClosed subscriber shows that
            // opening it again adds no handler each time.
            var closed = (Delegate)typeof(Form3).GetField("FormClosedEvent", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog);
            Assert.Single(closed.GetInvocationList());
        }

        [Fact]
        public void SavesAliasTypeAndNameIntoTheAmplifierAndItsRow()
        {
            Fresh();
            Open("dataGridRoom", 0);
            app.Ui(() =>
            {
                // In UTF-8 the alias "ЗАЛ ДЮНЫ" takes 15 bytes, two for each Cyrillic letter,
                // which is more than its field holds.
                C<TextBox>("textBoxAlias").Text = "ЗАЛ ДЮНЫ";
                C<TextBox>("textBoxName0").Text = "Сцена";
                C<ComboBox>("comboBoxType1").SelectedItem = "LFE";
            });
            // Save writes and then closes the dialog, hence the wait on opened. The stored alias
            // keeps 9 bytes, "ЗАЛ " and "Д", with length byte 9, because one more letter would
            // need 11.
            Click("buttonSave");
            AppHost.WaitFor(() => opened.IsCompleted);
            // Each text keeps to its 10 bytes, in whole characters, clear of the next block.
            Assert.Equal("\u0009L  Сце\u0003LFE\u0009ЗАЛ Д", Encoding.UTF8.GetString(app.Mem(0, a => a.Eeprom, Amplifier.AddrNames, 33)).Replace("\0", ""));
            // The first 11 bytes of preset slot 0, where an image keeps its name, stay zero:
            // saving the names leaves the presets alone.
            Assert.Equal(new byte[11], Slot(0, 0).Take(11));
            DataGridView room = app.Get<DataGridView>("dataGridRoom");
            // The room grid's type column is polled until it shows the new type.
            AppHost.WaitFor(() => app.Ui(() => (string)room[5, 0].Value) == "LFE");
        }

        [Fact]
        public void SpeakerChoiceFindsItsPresetFileBesideTheProgramOnSave()
        {
            // Amplifier 1 already has slot 0 taken. The file goes into Application.StartupPath,
            // the folder where the dialog finds it on save.
            Fresh((a, b) => Put(b, 0, "H8OLD 8F"));
            string path = PresetFile(Path.Combine(Application.StartupPath, "h8 SCR12 8F DC600.prst"), "SCR12 8F");
            int m = app.Messages.Count;
            Open("dataGridRoom", 1);
            string[] choice = { "SCREEN", "SCR12", "8", "SINGLE", "FR" };
            string[] boxes = { "comboBoxSpType1", "comboBoxSpModel1", "comboBoxSpImp1", "comboBoxSpCon1", "comboBoxSpRange1" };
            // Setting SelectedItem in code does not raise SelectionChangeCommitted, which WinForms
            // raises only for a user's choice, so the event is raised after each setting.
            for (int i = 0; i < 5; i++)
            {
                ComboBox box = C<ComboBox>(boxes[i]);
                app.Ui(() => box.SelectedItem = choice[i]);
                app.Raise(box, "OnSelectionChangeCommitted");
            }
            Assert.Equal("SCR12 8F", app.Ui(() => C<ComboBox>("comboBoxPreset1").Text));
            Click("buttonSave");
            AppHost.WaitFor(() => opened.IsCompleted);
            // The file is deleted before the asserts so that a failing assert does not leave it
            // beside the program.
            File.Delete(path);
            // The preset was not in the amplifier, so the program asked whether to load it, and
            // the file's image went into slot 1, the first free one. The two bytes at AddrPresetN
            // then read 0 and 1, and channel 1's Speaker becomes SCR12.
            Assert.Contains("No preset SCR12 8F in amplifier. Do you want to load preset from file?", MessagesAfter(m));
            Assert.Equal(Body("SCR12 8F"), Slot(1, 1));
            Assert.Equal(new byte[] { 0, 1 }, app.Mem(1, a => a.Eeprom, Amplifier.AddrPresetN, 2));
            Assert.Equal("SCR12", TCPnet.DeviceList[1].CL[1].Speaker);
        }

        [Fact]
        public void LoadsPresetFilesIntoFreeSlotsAndRefusesAnotherModel()
        {
            // Slot 0 of amplifier 0 is taken, so the loaded file goes into slot 1.
            Fresh((a, b) => Put(a, 0, "H8OLD 8F"));
            Open("dataGridRoom", 0);
            int m = app.Messages.Count;
            file = PresetFile(Path.Combine(Path.GetTempPath(), "h8-load.prst"), "SUR8 8F");
            // Sets the path that the file dialog returns to the program.
            app.AnswerFile(file);
            Click("buttonLoad");
            Assert.Equal(Body("SUR8 8F"), Slot(0, 1));
            Assert.Equal("1: SUR8 8F", app.Ui(() => C<ListBox>("listBoxPresets").Items[1]));
            // The same path is rewritten with model DC3000. The program compares that model with
            // the amplifier's DC600, refuses the file, leaves slot 2 zero and reports both models.
            file = PresetFile(file, "SUB18 4S", "DC3000");
            app.AnswerFile(file);
            Click("buttonLoad");
            Assert.Equal(new byte[Amplifier.PresetSize], Slot(0, 2));
            Assert.Equal(new[] { "Preset is loaded in specified cell.", "Wrong amplifier model", "dev.Model=DC600  Preset.Model=DC3000" }, MessagesAfter(m));
            Close();
        }

        [Fact]
        public void SavesAPresetOfTheAmplifierToAFile()
        {
            // The old file is deleted so that reading it afterwards proves a new write.
            Fresh((a, b) => Put(a, 3, "H8SAVE 4F"));
            Open("dataGridRoom", 0);
            int m = app.Messages.Count;
            file = Path.Combine(Path.GetTempPath(), "h8-save.prst");
            app.AnswerFile(file);
            File.Delete(file);
            app.Ui(() => C<ListBox>("listBoxPresets").SelectedIndex = 3);
            Click("buttonSaveFile");
            Close();
            byte[] saved = File.ReadAllBytes(file);
            // The program's file has the layout PresetFile builds: the model from byte 0 and the
            // slot image from byte 42.
            Assert.Equal("DC600", Encoding.ASCII.GetString(saved, 1, saved[0]));
            Assert.Equal(Slot(0, 3), saved.Skip(42).ToArray());
            Assert.Equal(new[] { "Save preset H8SAVE 4F to file: Ok" }, MessagesAfter(m));
        }

        [Fact]
        public void CopiesAPresetIntoAFreeSlotOfTheOtherAmplifiersChannelAndRefusesWhenNoneIsLeft()
        {
            // Amplifier 1 ends up with slot 0 and slots 2 to PresetCount-1 filled, so slot 1 is
            // its only free slot.
            Fresh((a, b) =>
            {
                Put(a, 2, "H8COPY 8F");
                Put(a, 3, "H8MORE 8F");
                Put(b, 0, "H8OLD 8F");
                for (int s = 2; s < Amplifier.PresetCount; s++)
                    Put(b, s, "H8FULL" + s);
            });
            Open("dataGridRoom", 0);
            app.Ui(() => C<ListBox>("listBoxPresets").SelectedIndex = 2);
            // The copied image outlives the dialog: the paste buttons are enabled, and the paste
            // happens later in amplifier 1's dialog.
            Click("buttonCopy");
            Assert.True(app.Ui(() => C<Button>("buttonPaste1").Enabled));
            Close();
            Open("dataGridRoom", 1);
            Click("buttonPaste1");
            Close();
            // The image went into slot 1, and channel 1's preset number at AddrPresetN became 1.
            Assert.Equal(Slot(0, 2), Slot(1, 1));
            Assert.Equal(new byte[] { 0, 1 }, app.Mem(1, a => a.Eeprom, Amplifier.AddrPresetN, 2));
            // slot 1 was the second amplifier's last free one
            Open("dataGridRoom", 0);
            app.Ui(() => C<ListBox>("listBoxPresets").SelectedIndex = 3);
            Click("buttonCopy");
            Close();
            Open("dataGridRoom", 1);
            int m = app.Messages.Count;
            // With no free slot left, pasting to channel 0 reports WriteError and leaves the slots
            // and preset numbers unchanged.
            Click("buttonPaste0");
            Close();
            Assert.Equal(new[] { "Paste preset H8MORE 8F: WriteError" }, MessagesAfter(m));
            Assert.Equal(Slot(0, 2), Slot(1, 1));
            Assert.Equal(new byte[] { 0, 1 }, app.Mem(1, a => a.Eeprom, Amplifier.AddrPresetN, 2));
        }

        [Fact]
        public void DeleteRefusesTheActivePresetAndClearsAnother()
        {
            // Slot 0 is the active preset and slot 4 an inactive one.
            Fresh((a, b) => { Put(a, 0, "H8ACT 8F"); Put(a, 4, "H8DEL 8F"); });
            Open("dataGridRoom", 0);
            int m = app.Messages.Count;
            app.Ui(() => C<ListBox>("listBoxPresets").SelectedIndex = 0);
            // Deleting slot 0 is refused with a message. Deleting slot 4 zeroes its whole image,
            // and the list shows it as empty.
            Click("buttonDelete");
            app.Ui(() => C<ListBox>("listBoxPresets").SelectedIndex = 4);
            Click("buttonDelete");
            Assert.Equal("4: empty", app.Ui(() => C<ListBox>("listBoxPresets").Items[4]));
            Close();
            Assert.Equal(new[] { "You can't delete active preset." }, MessagesAfter(m));
            Assert.Equal(Body("H8ACT 8F"), Slot(0, 0));
            Assert.Equal(new byte[Amplifier.PresetSize], Slot(0, 4));
        }

        [Fact]
        public void ShowsTheLiveStateAndSwitchesItInTheAmplifier()
        {
            Fresh();
            // This Xmega byte, set before opening, drives the meters: channel 0 must rise above 40
            // while channel 1 stays at 0.
            lock (app.Amps.Sync)
                app.Amps.Amplifiers[0].Xmega[Amplifier.XmegaMeasure + 1] = 8;
            Open("dataGridRoom", 0);
            AppHost.WaitFor(() => Level(0) > 40 && Level(1) == 0);
            Assert.Contains("T 25 °C", app.Ui(() => C<Label>("labelState").Text));
            // Bit n of XmegaControl stays set while channel n plays, so muting channel 1 clears
            // bit 1 and leaves 0x01.
            Click("checkBoxMute1");
            lock (app.Amps.Sync)
                Assert.Equal(0x01, app.Amps.Amplifiers[0].Xmega[Amplifier.XmegaControl]);
            Close();
        }

        [Fact]
        public void TestToneSetsTheSineAndLevelAndComesBackOnReopen()
        {
            Fresh();
            Open("dataGridRoom", 0);
            // Picks the 1 kHz tone, then drags the volume panel from 4 px above its bottom to 4 px
            // below its top, which ends at 0 dB.
            Click("radioButton1k");
            Panel panel = C<Panel>("panelVolume");
            int h = app.Ui(() => panel.Height);
            app.Raise(panel, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, h - 4, 0));
            app.Raise(panel, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 5, 4, 0));
            app.Raise(panel, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 5, 4, 0));
            // 0x03E8 is 1000, the tone frequency. The DSP gets 1000*349 as its frequency word and
            // 0x800000 as its volume; 0x800000 is 1.0 in 5.23 fixed point, the value
            // VolumeTo4Bytes gives for 0 dB.
            Assert.Equal(new byte[] { 0, 0x03, 0xE8, 0x06 }, app.Mem(0, m => m.Eeprom, Amplifier.AddrGenerator, 4));
            Amplifier a = app.Amps.Amplifiers[0];
            lock (app.Amps.Sync)
                Assert.Equal(new[] { 1000 * 349, 2, 0x800000 }, new[] { a.Word(Amplifier.PSinusFrq), a.Word(Amplifier.PAmpSelect), a.Word(Amplifier.PSinusVol) });
            AppHost.WaitFor(() => Level(0) > 50 && Level(1) > 50);
            Close();
            // After reopening, the 1000 Hz frequency and the 0 dB label stay, but the generator is
            // off: its last byte is 0 and radioButtonOff is checked.
            Open("dataGridRoom", 0);
            Assert.Equal("0 dB", app.Ui(() => C<Label>("labelVolume").Text));
            Assert.True(app.Ui(() => C<RadioButton>("radioButtonOff").Checked));
            Assert.Equal(new byte[] { 0, 0x03, 0xE8, 0 }, app.Mem(0, m => m.Eeprom, Amplifier.AddrGenerator, 4));
            Close();
        }
    }
}
