/*
 * Drives the Mapping, Control, EQ and time-alignment pages through AppHost and checks the results
 * either in the amplifiers' memory, read back with app.Mem, or in the page's controls. All tests
 * share one AppHost, so each starts from the section and connection the previous test left. Each
 * therefore first calls Fresh, Control or both to reach a known page. Drag imitates a mouse drag
 * by raising OnMouseDown on the cell holding a row's mark and then OnDragDrop with that mark's
 * text. Mark tells which column the mark sits in afterwards.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using FakeAmp;
using Xunit;

namespace Cinema.Tests
{
    /// <summary>
    /// xUnit runs the classes of one collection one after another, so these tests never run in
    /// parallel with the other "App" classes, and all receive the shared AppHost fixture through
    /// the constructor.
    /// </summary>
    [Collection("App")]
    public class MappingControlTests
    {
        private readonly AppHost app;

        public MappingControlTests(AppHost app)
        {
            this.app = app;
        }

        /// <summary>
        /// Reads channel ch's 11-byte name record, which for channel 1 starts 11 bytes after
        /// AddrNames. Its first byte is the text length, so a record of 3 followed by L and two
        /// spaces gives "L  ".
        /// </summary>
        private string TypeName(int amp, int ch)
        {
            byte[] b = app.Mem(amp, a => a.Eeprom, Amplifier.AddrNames + 11 * ch, 11);
            return Encoding.UTF8.GetString(b, 1, b[0]);
        }

        private T Ui<T>(string control, Func<Control, T> f)
        {
            Control c = app.Get<Control>(control);
            return app.Ui(() => f(c));
        }

        /// <summary>A new stand-in and the program connected to it.</summary>
        private void Fresh()
        {
            // The amplifiers restart first, the Network click then drops the old connection, and
            // Connect reads the new amplifiers, so earlier tests' writes do not carry over.
            app.StartAmps();
            app.Click("buttonNetwork");
            app.Connect();
        }

        /// <summary>
        /// Used by the mapping tests to pick their tab: with cinema on, Mapping opens tabMapCinema,
        /// and with it off, tabMapCommon.
        /// </summary>
        private void Control(bool cinema)
        {
            app.Connect();
            app.Click("buttonControl");
            app.Click(cinema ? "buttonCinemaOn" : "buttonCinemaOff");
        }

        private int Mark(DataGridView g, int row)
        {
            // Range(2, 10) covers columns 2 to 11. Single throws when no column, or more than one,
            // holds text, so every call also asserts that the row carries exactly one mark.
            return app.Ui(() => Enumerable.Range(2, 10).Single(c => !string.IsNullOrEmpty((string)g[c, row].Value)));
        }

        /// <summary>The module picked but not connected: the page has no rows, and a double-click opens nothing. Then connects.</summary>
        private void NotConnectedGridOpensNothing(string grid)
        {
            app.Click("buttonNetwork");
            app.Raise("dataGridView1", "OnClick");
            app.Click("buttonMaping");
            Assert.Equal(0, Ui(grid, c => ((DataGridView)c).Rows.Count));
            app.Raise(grid, "OnDoubleClick");
            // Reconnects so the caller carries on connected; callers click buttonMaping again to
            // see filled rows.
            app.Connect();
        }

        /// <summary>Picks up the mark of a grid row and drops it on another column, as a drag with the mouse does.</summary>
        private void Drag(string grid, int row, int toCol)
        {
            DataGridView g = app.Get<DataGridView>(grid);
            int from = Mark(g, row);
            Rectangle a = app.Ui(() => g.GetCellDisplayRectangle(from, row, false));
            // The drop point is 5 pixels inside the target cell and is turned into screen
            // coordinates, because DragEventArgs carries screen coordinates while MouseEventArgs
            // carries client ones.
            Point b = app.Ui(() => { Rectangle r = g.GetCellDisplayRectangle(toCol, row, false); return g.PointToScreen(new Point(r.X + 5, r.Y + 5)); });
            app.Raise(grid, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, a.X + 5, a.Y + 5, 0));
            // The payload is the source cell's own text, read after the mouse-down and before the
            // drop changes the grid.
            string mark = app.Ui(() => (string)g[from, row].Value);
            app.Raise(grid, "OnDragDrop", new DragEventArgs(new DataObject(mark), 0, b.X, b.Y, DragDropEffects.Copy, DragDropEffects.Copy));
        }

        [Fact]
        public void CinemaMapping_DragAsksForm4AndWritesTypesAndGains()
        {
            Fresh();
            Control(true);
            // Gives the second amplifier's first channel a group gain of -3 before Mapping reads
            // it; after the drop and buttonGroup, the test expects 0 in that amplifier's
            // group-gain byte.
            app.Ui(() => TCPnet.DeviceList[1].CL[0].GroupGain.Value = -3f);
            app.Click("buttonMaping");
            DataGridView g = app.Get<DataGridView>("dataGridMapCinema");
            Assert.Equal("tabMapCinema", Ui("tabControl1", c => ((TabControl)c).SelectedTab.Name));
            // The four rows, two channels of each amplifier, start with their marks in columns 2,
            // 3, 4 and 5 in order.
            Assert.Equal(new[] { 2, 3, 4, 5 }, Enumerable.Range(0, 4).Select(r => Mark(g, r)));
            string asked = null;
            // The handler notes which form was shown and presses its buttonGroup; clearing
            // OnDialog after the drag keeps later dialogs from being answered the same way.
            app.OnDialog = f => { asked = f.Name; ((Button)f.Controls["buttonGroup"]).PerformClick(); };
            Drag("dataGridMapCinema", 2, 2);    // C of the second amplifier onto L: its group has another gain
            app.OnDialog = null;
            Assert.Equal("Form4", asked);
            // The partner channel follows the dragged one: both of the second amplifier's channels
            // are renamed, to L and R, and both marks move to columns 2 and 3.
            Assert.Equal(new[] { "L  ", "R  " }, new[] { TypeName(1, 0), TypeName(1, 1) });
            Assert.Equal(new[] { 2, 3 }, new[] { Mark(g, 2), Mark(g, 3) });
            Assert.Equal(0, app.Mem(1, a => a.Eeprom, Amplifier.AddrGroupGain, 1)[0]);

            Drag("dataGridMapCinema", 2, 4);    // and back to C; LFE follows it
            Assert.Equal(new[] { "C  ", "LFE" }, new[] { TypeName(1, 0), TypeName(1, 1) });
            Assert.Equal(new[] { 4, 5 }, new[] { Mark(g, 2), Mark(g, 3) });

            // onto L again with an EQ of its own, and Reset: the moved channel keeps the cleared EQ
            app.Ui(() => { TCPnet.Device.Channel c = TCPnet.DeviceList[1].CL[0]; c.EQ.BandList[0].G = 6; TCPnet.WriteEQ(c.Device, 0); });
            // Band 0 of that channel was given a gain of 6 and written first; after answering
            // Reset, the 24 EQ bytes at AddrEq must equal Equalizer.ZeroData.
            app.OnDialog = f => ((Button)f.Controls["buttonReset"]).PerformClick();
            Drag("dataGridMapCinema", 2, 2);
            app.OnDialog = null;
            Assert.Equal(Equalizer.ZeroData, app.Mem(1, a => a.Eeprom, Amplifier.AddrEq, 24));
            Drag("dataGridMapCinema", 2, 4);
        }

        [Fact]
        public void CinemaMapping_AnalogColumnWritesTheSelector()
        {
            Fresh();
            Control(true);
            NotConnectedGridOpensNothing("dataGridMapCinema");
            app.Click("buttonMaping");
            DataGridView g = app.Get<DataGridView>("dataGridMapCinema");
            Drag("dataGridMapCinema", 0, 10);   // L of the first amplifier onto AN1
            Assert.Equal("AN1", TypeName(0, 0));
            // Mapping onto the analog column writes 0 to the byte at Parameters[PDspSelect0] * 4 +
            // 73 of the first amplifier's EEPROM.
            Assert.Equal(0, app.Mem(0, a => a.Eeprom, Amplifier.Parameters[Amplifier.PDspSelect0] * 4 + 73, 1)[0]);
            // Only the dragged row moves, to column 10; its partner row keeps column 3, unlike the
            // screen-channel drag, where the pair moved together.
            Assert.Equal(new[] { 10, 3 }, new[] { Mark(g, 0), Mark(g, 1) });
            Drag("dataGridMapCinema", 0, 2);
            Assert.Equal(new[] { 2, 3 }, new[] { Mark(g, 0), Mark(g, 1) });
        }

        [Fact]
        public void CommonMapping_DragWritesSelectors()
        {
            Fresh();
            Control(false);
            NotConnectedGridOpensNothing("dataGridMapCommon");
            app.Click("buttonMaping");
            Assert.Equal("tabMapCommon", Ui("tabControl1", c => ((TabControl)c).SelectedTab.Name));
            DataGridView g = app.Get<DataGridView>("dataGridMapCommon");
            Assert.EndsWith("Ch.2", app.Ui(() => (string)g[0, 1].Value));
            Drag("dataGridMapCommon", 0, 6);
            // A drop on column 6 writes 6 to the AddrDSelector byte, and the second row follows to
            // column 7, so the channel pair moves as one; a drop back on column 2 writes 2.
            Assert.Equal(6, app.Mem(0, a => a.Eeprom, Amplifier.AddrDSelector, 1)[0]);
            Assert.Equal(new[] { 6, 7 }, new[] { Mark(g, 0), Mark(g, 1) });
            Drag("dataGridMapCommon", 0, 2);
            Assert.Equal(2, app.Mem(0, a => a.Eeprom, Amplifier.AddrDSelector, 1)[0]);
            Assert.Equal(new[] { 2, 3 }, new[] { Mark(g, 0), Mark(g, 1) });
        }

        [Fact]
        public void MasterVolume_ReachesEveryAmplifierAndIsLeveledAtConnect()
        {
            Control(false);
            // In one go, so that the page's refresh timer does not set the fader back in between.
            Assert.Equal(10.0.ToString("f1"), app.Ui(() =>
            {
                // A fader value of 100 shows as 10.0; the expected text is built with
                // ToString("f1"), so the check follows the current culture's decimal mark.
                app.Get<TrackBar>("trackBarControlVolume").Value = 100;
                app.Raise("trackBarControlVolume", "OnScroll");
                return app.Get<Label>("label3").Text;
            }));
            // Polls instead of checking once, as the volume may reach the amplifiers after the UI
            // call has returned.
            AppHost.WaitFor(() => app.Mem(0, a => a.Eeprom, Amplifier.AddrVolume, 1)[0] == 100 && app.Mem(1, a => a.Eeprom, Amplifier.AddrVolume, 1)[0] == 100);
            lock (app.Amps.Sync)
                app.Amps.Amplifiers[1].Eeprom[Amplifier.AddrVolume] = 10;
            app.Click("buttonNetwork");
            Control(false);
            // After reconnecting, amplifier 1 is back at 100 and so is the fader: connecting
            // levels the differing amplifier to the common value.
            Assert.Equal(100, app.Mem(1, a => a.Eeprom, Amplifier.AddrVolume, 1)[0]);
            Assert.Equal(100, Ui("trackBarControlVolume", c => ((TrackBar)c).Value));
        }

        [Fact]
        public void Mute_MasterToggleAndExplicitButtonsAndEqPage()
        {
            Control(false);
            app.Click("button9");
            Assert.All(new[] { 0, 1 }, i => Assert.Equal(3, app.Mem(i, a => a.Xmega, 0, 1)[0] & 3));
            // buttonMasterMute toggles. The first press clears both low bits of Xmega byte 0 and
            // turns red; the second sets them again and turns light green.
            app.Click("buttonMasterMute");
            Assert.All(new[] { 0, 1 }, i => Assert.Equal(0, app.Mem(i, a => a.Xmega, 0, 1)[0] & 3));
            Assert.Equal(Color.Red, Ui("buttonMasterMute", c => c.BackColor));
            app.Click("buttonMasterMute");
            Assert.All(new[] { 0, 1 }, i => Assert.Equal(3, app.Mem(i, a => a.Xmega, 0, 1)[0] & 3));
            Assert.Equal(Color.LightGreen, Ui("buttonMasterMute", c => c.BackColor));
            app.Click("button7");
            Assert.All(new[] { 0, 1 }, i => Assert.Equal(0, app.Mem(i, a => a.Xmega, 0, 1)[0] & 3));
            app.Click("button9");
            app.Click("button3");
            app.Click("buttonControl");     // reads the control bits back, standby with them
            app.Click("buttonEQ");
            // On the EQ page, button42 clears the two low bits while bit 2 from button3 stays set,
            // so & 7 gives 4; button9 then sets them again, giving 7.
            app.Click("button42");
            Assert.All(new[] { 0, 1 }, i => Assert.Equal(4, app.Mem(i, a => a.Xmega, 0, 1)[0] & 7));
            app.Click("button9");
            Assert.All(new[] { 0, 1 }, i => Assert.Equal(7, app.Mem(i, a => a.Xmega, 0, 1)[0] & 7));
            app.Click("buttonSBoff");
        }

        [Fact]
        public void ControlPoll_RunsOnlyWhileTheControlPageIsShown()
        {
            Control(false);
            Func<bool> polling = () => app.Ui(() => app.Get<Timer>("ControlUpdateTimer").Enabled);
            Action<string> press = b => { app.Ui(() => app.Get<Button>(b).Focus()); app.Click(b); };   // as a mouse click does
            Assert.True(polling());
            press("buttonMaping");
            Assert.False(polling());
            press("buttonControl");
            Assert.True(polling());
            press("buttonEQ");
            Assert.False(polling());
        }

        [Fact]
        public void Standby_OnAndOff()
        {
            Control(false);
            // button3 sets bit 2 (value 4) of Xmega byte 0 on both amplifiers, and buttonSBoff
            // clears it; the & 4 mask ignores the other bits.
            app.Click("button3");
            Assert.All(new[] { 0, 1 }, i => Assert.Equal(4, app.Mem(i, a => a.Xmega, 0, 1)[0] & 4));
            app.Click("buttonSBoff");
            Assert.All(new[] { 0, 1 }, i => Assert.Equal(0, app.Mem(i, a => a.Xmega, 0, 1)[0] & 4));
        }

        [Fact]
        public void CinemaMode_LabelAndAudioSystemButtonsFollow()
        {
            Control(false);
            Assert.Equal("Off", Ui("labelCinemaOnOff", c => c.Text));
            Assert.False(Ui("buttonA20", c => c.Enabled));
            Assert.All(new[] { 0, 1 }, i => Assert.Equal(0, app.Mem(i, a => a.Xmega, 2, 1)[0] & 2));
            // Messages is emptied under its own lock so that only messages after the click are
            // searched.
            lock (app.Messages) app.Messages.Clear();
            app.Click("buttonCinemaOn");
            Assert.Equal("On", Ui("labelCinemaOnOff", c => c.Text));
            Assert.True(Ui("buttonD71", c => c.Enabled));
            Assert.All(new[] { 0, 1 }, i => Assert.Equal(2, app.Mem(i, a => a.Xmega, 2, 1)[0] & 2));
            AppHost.WaitFor(() => app.Messages.Any(m => m.Contains("AudioSystem")));
        }

        [Fact]
        public void AudioSystem_OnlyInCinemaMode()
        {
            Control(false);
            byte[] before = app.Mem(0, a => a.Xmega, 6, 2);
            lock (app.Messages) app.Messages.Clear();
            app.Click("buttonA20");
            AppHost.WaitFor(() => app.Messages.Any(m => m.Contains("not in CinemaMode")));
            Assert.Equal(before, app.Mem(0, a => a.Xmega, 6, 2));
            app.Click("buttonCinemaOn");
            app.Click("buttonA20");
            Assert.All(new[] { 0, 1 }, i => Assert.Equal(new byte[] { 2, 0 }, app.Mem(i, a => a.Xmega, 6, 2)));
            Assert.Equal("Analog 2.0", Ui("labelAudioSystem", c => c.Text));
            app.Click("buttonD51");
        }

        [Fact]
        public void Units_DelayBoxFollows()
        {
            Control(false);
            app.Ui(() => TCPnet.DeviceList.Values.SelectMany(d => d.CL).ToList().ForEach(ch => ch.Delay.Ms = 10));
            app.Ui(() => app.Get<RadioButton>("radioButton2").Checked = true);
            app.Click("buttonEQ");
            // The same 10 ms shows as 11.26 with radioButton2 and as 3.43 with radioButton1, each
            // formatted with the current culture's f2.
            Assert.Equal(11.26.ToString("f2"), Ui("textBoxEQ_Delay", c => c.Text));
            app.Click("buttonControl");
            app.Ui(() => app.Get<RadioButton>("radioButton1").Checked = true);
            app.Click("buttonEQ");
            Assert.Equal(3.43.ToString("f2"), Ui("textBoxEQ_Delay", c => c.Text));
        }

        [Fact]
        public void TimeAlignment_ListsDelaysAndWritesThemOnRelease()
        {
            Fresh();
            Control(false);
            // A click on the centre speaker of the 10 x 20 m room; down and up in one go, so that
            // no pointer motion of the test display comes between them.
            var e = new MouseEventArgs(MouseButtons.Left, 1, Ui("panel10", c => c.Width) / 2, 0, 0);
            app.Ui(() => { app.Raise("panel10", "OnMouseDown", e); app.Raise("panel10", "OnMouseUp", e); });
            Assert.Equal(8, Ui("listBox2", c => ((ListBox)c).Items.Count));
            // Reads a channel's two-byte delay at AddrDelay + 2 * ch, low byte first, and divides
            // it by 139.9; a stored 2185 gives about 15.62.
            Func<int, int, float> metres = (amp, ch) => { byte[] b = app.Mem(amp, a => a.Eeprom, Amplifier.AddrDelay + 2 * ch, 2); return (b[0] + b[1] * 256) / 139.9f; };
            // The precision argument rounds both values to one decimal before comparing; the
            // second amplifier's channels come out 5 higher than the first's.
            Assert.Equal(15.62f, metres(0, 0), 1);
            Assert.Equal(15.62f, metres(0, 1), 1);
            Assert.Equal(20.62f, metres(1, 0), 1);
            Assert.Equal(20.62f, metres(1, 1), 1);
        }
    }
}
