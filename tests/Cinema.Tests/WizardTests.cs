/*
 * Drives the Wizard section through raised mouse, grid and combo-box events. It checks the model
 * in Interface.Project.Drawing, here D, and, where amplifiers are written or read, their memory.
 * Hall clears the diagram and enters a 5.1 hall through SetHall, and Apply drag-selects a group's
 * speakers and gives them a preset. Wire drags a line between two diagram ports, and Menu opens
 * one of the Drawing's private list-box menus and picks an item. Amps restarts the amplifiers with
 * two presets in their EEPROM and connects.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using FakeAmp;
using Xunit;
using P = Cinema.Drawing.ParameterNames;

namespace Cinema.Tests
{
    /// <summary>The Wizard section: hall, speakers, wiring diagram, import, compare and write, rack, project files.</summary>
    [Collection("App")]
    public class WizardTests
    {
        private readonly AppHost app;

        public WizardTests(AppHost app)
        {
            this.app = app;
        }

        private static Drawing D => Interface.Project.Drawing;
        private static Drawing.Group G(SpeakerGroupTypes t) => D.GetGroup(t);
        private DataGridView Grid(string name) => app.Get<DataGridView>(name);
        /// <summary>
        /// One column's values as text, with null for empty cells.
        /// </summary>
        private string[] Rows(string grid, int col) => app.Ui(() => Grid(grid).Rows.Cast<DataGridViewRow>().Select(r => r.Cells[col].Value?.ToString()).ToArray());

        /// <summary>
        /// The row whose column 5 holds the parameter, or null when the grid does not show it;
        /// tests use the null to see rows hidden or replaced.
        /// </summary>
        private DataGridViewRow HallRow(P name) => Grid("dataGridWHallParams").Rows.Cast<DataGridViewRow>().FirstOrDefault(r => r.Cells[5].Value is P p && p == name);

        /// <summary>Enters a value in the hall grid as the user does: typed or picked in the editor, a check box clicked.</summary>
        private void SetHall(P name, string value)
        {
            var grid = Grid("dataGridWHallParams");
            int row = app.Ui(() => HallRow(name).Index);
            // A check-box cell gets its value set and then a cell click, as a user's click on the
            // box gives.
            if (app.Ui(() => grid[2, row] is DataGridViewCheckBoxCell))
            {
                app.Ui(() => grid[2, row].Value = value == "True");
                app.Raise("dataGridWHallParams", "OnCellClick", new DataGridViewCellEventArgs(2, row));
                return;
            }
            app.Ui(() =>
            {
                // Other cells go through the editing control: a combo box gets SelectedItem, any
                // other editor gets Text, and EndEdit commits the value.
                grid.CurrentCell = grid[2, row];
                grid.BeginEdit(true);
                if (grid.EditingControl is ComboBox c) c.SelectedItem = value; else grid.EditingControl.Text = value;
                grid.EndEdit();
            });
        }

        /// <summary>The Wizard's hall in 5.1 with the given left and right screen speakers, and an empty wiring diagram.</summary>
        private void Hall(int left, int right = 0)
        {
            app.Click("buttonWizard");
            app.Ui(() =>
            {
                // ToList copies the lists, since D.Remove changes them while the loop runs.
                foreach (var e in D.Data.AmpList.Concat(D.Data.ConnectorList).ToList())
                    D.Remove(e);
            });
            SetHall(P.AudioSystemDesign, "5.1");
            SetHall(P.ScreenGroupsQuantity, "3");
            // Each wall is set to 0 and then to the wanted count, so the final value is entered
            // after a different one unless it is 0 itself.
            foreach (var c in new[] { 0, left })
                SetHall(P.ScreenWallLeft, c.ToString());
            foreach (var c in new[] { 0, right })
                SetHall(P.ScreenWallRight, c.ToString());
        }

        private void Mouse(string control, string ev, Point p, MouseButtons b = MouseButtons.Left)
        {
            app.Raise(control, ev, new MouseEventArgs(b, 1, p.X, p.Y, 0));
        }

        /// <summary>Drags over the Speakers panel around a group's speakers, then applies the type and model chosen.</summary>
        private void Apply(SpeakerGroupTypes group, string type, string model, string imp = null)
        {
            app.Click("buttonWSpeakers");
            var s = G(group).Speakers;
            // The selection runs from 3 pixels before the smallest speaker X and Y to 13 pixels
            // past the largest, taking in every speaker of the group.
            Mouse("panelWSpeaker", "OnMouseDown", new Point(s.Min(x => x.Location.X) - 3, s.Min(x => x.Location.Y) - 3));
            Mouse("panelWSpeaker", "OnMouseMove", new Point(s.Max(x => x.Location.X) + 13, s.Max(x => x.Location.Y) + 13));
            Mouse("panelWSpeaker", "OnMouseUp", new Point(s.Max(x => x.Location.X) + 13, s.Max(x => x.Location.Y) + 13));
            Pick(type, model, imp);
            app.Click("buttonWspeakerAply");
        }

        /// <summary>Chooses type, model and impedance, each box emptied first so that every choice reaches its handler.</summary>
        private void Pick(string type, string model, string imp = null)
        {
            // A null argument leaves that box untouched.
            foreach (var c in new[] { Tuple.Create("comboBoxWtype", type), Tuple.Create("comboBoxWmodel", model), Tuple.Create("comboBoxWimp", imp) })
                if (c.Item2 != null)
                    app.Ui(() => { var box = app.Get<ComboBox>(c.Item1); box.Text = ""; box.Text = c.Item2; });
        }

        /// <summary>Where a port (or, without one, a case) is on the diagram panel.</summary>
        private static Point At(Drawing.Entity e, Drawing.Port p = null)
        {
            // Panel coordinates are the entity's location shifted by D.Data.ShiftPoint, then by
            // the port's location, or by 5, 5 into the case when there is no port. An entity at
            // 100, 40 with a shift of 10, 0 gives 115, 45.
            var l = e.Location;
            l.Offset(D.Data.ShiftPoint);
            l.Offset(p?.Location ?? new Point(5, 5));
            return l;
        }

        private void Wire(Drawing.Entity e1, Drawing.Port p1, Drawing.Entity e2, Drawing.Port p2)
        {
            Mouse("panel20", "OnMouseDown", At(e1, p1));
            Mouse("panel20", "OnMouseMove", At(e2, p2));
            Mouse("panel20", "OnMouseUp", At(e2, p2));
        }

        /// <summary>Picks an item of one of the diagram's own menus (a list box it shows on a right click).</summary>
        private string[] Menu(string list, string control, Point at, string pick)
        {
            // MenuList opens on a right mouse-down and takes its pick as a left mouse click on the
            // list. Other menus open on a right mouse click and take the pick as OnClick. The list
            // box is read from the Drawing's private field of that name.
            Mouse(control, list == "MenuList" ? "OnMouseDown" : "OnMouseClick", at, MouseButtons.Right);
            var menu = (ListBox)typeof(Drawing).GetField(list, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(D);
            var items = app.Ui(() => menu.Items.Cast<object>().Select(i => i.ToString()).ToArray());
            // IndexOf gives -1 when pick is absent, which leaves nothing selected.
            app.Ui(() => menu.SelectedIndex = Array.IndexOf(items, pick));
            if (list == "MenuList")
                app.Raise(menu, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 1, 1, 0));
            else
                app.Raise(menu, "OnClick");
            // The items are returned so that a test can check what the menu offered.
            return items;
        }

        /// <summary>A new stand-in whose amplifiers hold the presets SCR12 8F (slot 0, on both channels) and SUR8 8F (slot 1), connected.</summary>
        private void Amps(Action<Amplifier> prepare = null)
        {
            app.StartAmps();
            // Presets are written under Sync before connecting, so the program finds them when it
            // reads the amplifiers; prepare can change each amplifier further before that.
            lock (app.Amps.Sync)
                foreach (var a in app.Amps.Amplifiers)
                {
                    PutPreset(a, 0, "SCR12 8F");
                    PutPreset(a, 1, "SUR8 8F");
                    prepare?.Invoke(a);
                }
            app.Click("buttonNetwork");
            app.Connect();
        }

        private static void PutPreset(Amplifier a, int slot, string name)
        {
            // A slot starts at AddrPresets + PresetSize * slot and holds a length byte, then the
            // ASCII name.
            a.Eeprom[Amplifier.AddrPresets + Amplifier.PresetSize * slot] = (byte)name.Length;
            Encoding.ASCII.GetBytes(name).CopyTo(a.Eeprom, Amplifier.AddrPresets + Amplifier.PresetSize * slot + 1);
        }

        [Fact]
        public void Hall_ChangedCountRecountsItsGroupAndRedrawsTheHall()
        {
            Hall(0);
            SetHall(P.ScreenWallLeft, "3");
            // Setting the left wall to 3 gives three L speakers, each placed away from the origin.
            Assert.Equal(3, G(SpeakerGroupTypes.L).Speakers.Count);
            Assert.All(G(SpeakerGroupTypes.L).Speakers, s => Assert.NotEqual(Point.Empty, s.Location));

            // A group added after another was removed takes an id that no other group holds.
            foreach (var p in new[] { P.ScreenWallCenter, P.ScreenWallLFE, P.LeftWallSurroundSpeakers })
                SetHall(p, "0");
            SetHall(P.ScreenWallRight, "1");
            SetHall(P.ScreenWallLeft, "0");
            SetHall(P.LeftWallSurroundSpeakers, "1");
            // After the removals and re-adds, every group id is distinct.
            Assert.Equal(D.Data.GroupList.Count, D.Data.GroupList.Select(g => g.Id).Distinct().Count());
        }

        [Fact]
        public void Hall_EverySideAndRearSpeakerOfA71HallLiesOnTheDrawing()
        {
            Hall(0);
            SetHall(P.AudioSystemDesign, "7.1");
            SetHall(P.LeftWallSurroundSpeakers, "4");
            SetHall(P.RightWallSurroundSpeakers, "3");
            SetHall(P.RearWallLeftSurroundSpeakers, "2");
            SetHall(P.RearWallRightSurroundSpeakers, "2");
            // 4 + 3 + 2 + 2 gives the 11 side and rear speakers checked.
            var speakers = new[] { SpeakerGroupTypes.LSS, SpeakerGroupTypes.RSS, SpeakerGroupTypes.LRS, SpeakerGroupTypes.RRS }.SelectMany(g => G(g).Speakers).ToList();
            Assert.Equal(11, speakers.Count);
            // The hall is drawn on a 500 x 500 picture (CreateGbuf).
            Assert.All(speakers, s => Assert.True(new Rectangle(0, 0, 500, 500).Contains(new Rectangle(s.Location, s.Size)), s.Location.ToString()));
        }

        [Fact]
        public void Hall_CheckBoxAndCollapseReshapeTheGrid()
        {
            Hall(0);
            SetHall(P.SymmetricRoom, "True");
            // A symmetric room replaces the per-wall rows with one shared row; the test waits
            // until the grid has been rebuilt.
            AppHost.WaitFor(() => app.Ui(() => HallRow(P.SurroundSpeakersEachSideWall) != null && HallRow(P.LeftWallSurroundSpeakers) == null));
            SetHall(P.SurroundSpeakersEachSideWall, "2");
            // The shared count gives both side walls two speakers.
            Assert.Equal(new[] { 2, 2 }, new[] { G(SpeakerGroupTypes.LSS).Speakers.Count, G(SpeakerGroupTypes.RSS).Speakers.Count });
            // Emptying the walls drops their groups together with the lines wired to them.
            Apply(SpeakerGroupTypes.LSS, "SURROUND", "SUR8", "8");
            app.Click("buttonWConnections");
            // button8 adds an amplifier, the only one on the diagram, whose port 0 is then wired
            // to the left side group.
            app.Click("button8");
            var amp = D.Data.AmpList.Single();
            Wire(amp, amp.Ports[0], G(SpeakerGroupTypes.LSS), G(SpeakerGroupTypes.LSS).Ports()[0]);
            Assert.Single(D.Data.LineList);
            // The line's removal is seen after reopening Connections: the line list is empty and
            // the amplifier port has no node.
            SetHall(P.SurroundSpeakersEachSideWall, "0");
            app.Click("buttonWConnections");
            Assert.Empty(D.Data.LineList);
            Assert.Null(amp.Ports[0].Node);
            SetHall(P.SymmetricRoom, "False");
            AppHost.WaitFor(() => app.Ui(() => HallRow(P.LeftWallSurroundSpeakers) != null));

            int side = app.Ui(() => HallRow(P.SideWalls).Index);
            // A click on column 0 of the SideWalls row collapses its section and hides the wall
            // rows; a second click shows them again.
            app.Raise("dataGridWHallParams", "OnCellClick", new DataGridViewCellEventArgs(0, side));
            Assert.Null(app.Ui(() => HallRow(P.LeftWallSurroundSpeakers)));
            app.Raise("dataGridWHallParams", "OnCellClick", new DataGridViewCellEventArgs(0, side));
            Assert.NotNull(app.Ui(() => HallRow(P.LeftWallSurroundSpeakers)));
        }

        [Fact]
        public void Speakers_SelectedSpeakersTakeTheChosenPresetAndColour()
        {
            Hall(2);
            Apply(SpeakerGroupTypes.L, "SCREEN", "SCR12");
            // Applying fills in the impedance and connection boxes, and each of the two L speakers
            // carries the chosen preset name on its one port.
            Assert.Equal(new[] { "8", "SINGLE" }, app.Ui(() => new[] { app.Get<ComboBox>("comboBoxWimp").Text, app.Get<ComboBox>("comboBoxWcon").Text }));
            Assert.Equal(new[] { "SCR12 8F", "SCR12 8F" }, G(SpeakerGroupTypes.L).Speakers.Select(s => string.Join("+", s.Ports.Select(p => p.PresetName))));

            app.Ui(() => app.Get<Panel>("panelWcolor").BackColor = Color.Blue);
            app.Click("button53");
            // button53 gives the group the colour panel's BackColor; ToArgb compares the colour
            // value, since Color equality also compares names.
            Assert.Equal(Color.Blue.ToArgb(), G(SpeakerGroupTypes.L).Color.ToArgb());

            // A right click starts no selection: moving the pointer afterwards selects nothing.
            var s0 = G(SpeakerGroupTypes.L).Speakers;
            Mouse("panelWSpeaker", "OnMouseDown", new Point(s0.Min(x => x.Location.X) - 3, s0.Min(x => x.Location.Y) - 3), MouseButtons.Right);
            Mouse("panelWSpeaker", "OnMouseUp", new Point(s0.Min(x => x.Location.X) - 3, s0.Min(x => x.Location.Y) - 3), MouseButtons.Right);
            Mouse("panelWSpeaker", "OnMouseMove", new Point(s0.Max(x => x.Location.X) + 13, s0.Max(x => x.Location.Y) + 13), MouseButtons.None);
            // With nothing selected, the apply button stays disabled.
            Assert.False(app.Ui(() => app.Get<Button>("buttonWspeakerAply").Enabled));
        }

        [Fact]
        public void Speakers_PageOpensWhenAmplifiersHoldPresetsOutsideTheCatalogue()
        {
            app.StartAmps();    // every channel on an empty preset slot
            app.Click("buttonNetwork");
            app.Connect();
            app.Click("buttonWizard");
            app.Click("buttonWSpeakers");
            // The type choices are listed even though no amplifier preset is in the catalogue.
            Assert.Contains("SCREEN", app.Ui(() => app.Get<ComboBox>("comboBoxWtype").Items.Cast<string>().ToArray()));
        }

        [Fact]
        public void GroupMenu_EditsTheGroupsSpeakerList()
        {
            Hall(1);
            app.Click("buttonWConnections");
            var l = G(SpeakerGroupTypes.L);
            // The L group's diagram menu opens the group's speaker page.
            Menu("MenuList", "panel20", At(l), "Edit Group speakers");
            Assert.Equal("tabWGroupConfig", app.Ui(() => app.Get<TabControl>("tabControlWizard").SelectedTab.Name));

            Pick("SURROUND", "SUR8", "16");
            app.Click("buttonWAddSpeaker");
            Assert.Equal(2, l.Speakers.Count);
            // Both ports of the added speaker take the preset that matches type, model and
            // impedance, and the speaker list shows two rows.
            Assert.Equal(new[] { "SUR8 16D", "SUR8 16D" }, l.Speakers[1].Ports.Select(p => p.PresetName));
            Assert.Equal(2, Rows("dataGridSpeakerList", 0).Length);
            Pick("SURROUND", "SUR8", "99");     // no preset has that impedance
            app.Click("buttonWAddSpeaker");
            Assert.Equal(2, l.Speakers.Count);

            app.Ui(() => Grid("dataGridSpeakerList").CurrentCell = Grid("dataGridSpeakerList")[0, 0]);
            // With the first list row current, button35 removes it, leaving only the added
            // speaker; buttonWGroupBack returns to the Connections tab.
            app.Click("button35");
            Assert.Equal(new[] { "SUR8" }, Rows("dataGridSpeakerList", 0));
            app.Click("buttonWGroupBack");
            Assert.Equal("tabWConnections", app.Ui(() => app.Get<TabControl>("tabControlWizard").SelectedTab.Name));
        }

        [Fact]
        public void Connections_WireFromAmplifierCarriesThePresetAndIsListed()
        {
            Hall(1);
            Apply(SpeakerGroupTypes.L, "SCREEN", "SCR12");
            app.Click("buttonWConnections");
            app.Click("button8");
            var amp = D.Data.AmpList.Single();
            Assert.Equal("DC600AE", amp.Model);
            var l = G(SpeakerGroupTypes.L);
            Wire(amp, amp.Ports[0], l, l.Ports()[0]);
            // Wiring port 0 to the L group copies the group's preset onto the port.
            Assert.Equal("SCR12 8F", amp.Ports[0].PresetName);

            Mouse("panel20", "OnMouseDown", At(amp));
            Mouse("panel20", "OnMouseUp", At(amp));
            // Clicking the amplifier lists its outputs: a heading row, output 1 with its preset
            // and output 2 empty.
            Assert.Equal(new[] { "--- Out ---", "1 - SCR12 FR", "2 - " }, Rows("dataGridEntityPresets", 0));

            Menu("MenuList", "panel20", At(amp), "Bridge 1-2");
            // Bridging outputs 1 and 2 leaves the first port without a node, and Arrange then
            // leaves no lines.
            Assert.True(amp.Bridges[0].On);
            Assert.Null(amp.Ports[0].Node);
            app.Click("buttonWArrange");
            Assert.Empty(D.Data.LineList);

            // A case let go over a free port stays where it was let go.
            Mouse("panel20", "OnMouseDown", At(amp));
            Mouse("panel20", "OnMouseMove", At(l, l.Ports()[0]));
            Mouse("panel20", "OnMouseUp", At(l, l.Ports()[0]));
            var dropped = amp.Location;
            Mouse("panel20", "OnMouseMove", At(l, l.Ports()[0]) + new Size(0, 60), MouseButtons.None);
            // Moving the pointer with no button held after the drop leaves the case where it was
            // dropped.
            Assert.Equal(dropped, amp.Location);
        }

        [Fact]
        public void Connections_ConnectorFeedingTwoModelsShowsAConflictInPink()
        {
            Hall(1, 1);
            Apply(SpeakerGroupTypes.L, "SCREEN", "SCR12");
            Apply(SpeakerGroupTypes.R, "SURROUND", "SUR8", "8");
            app.Click("buttonWConnections");
            app.Click("button32");
            var con = D.Data.ConnectorList.Single();
            // The connector's ports 1 and 2 feed groups of two models; its first row then reads
            // CONFLICT on a pink background.
            Wire(con, con.Ports[1], G(SpeakerGroupTypes.L), G(SpeakerGroupTypes.L).Ports()[0]);
            Wire(con, con.Ports[2], G(SpeakerGroupTypes.R), G(SpeakerGroupTypes.R).Ports()[0]);

            Mouse("panel20", "OnMouseDown", At(con));
            Mouse("panel20", "OnMouseUp", At(con));
            Assert.Equal("1 -  CONFLICT", Rows("dataGridEntityPresets", 0)[1]);
            Assert.Equal(Color.Pink, app.Ui(() => Grid("dataGridEntityPresets")[0, 1].Style.BackColor));
        }

        [Fact]
        public void Connections_NoMoreThan32Amplifiers()
        {
            Hall(0);
            app.Click("buttonWConnections");
            // 32 amplifiers are accepted; the 33rd gives a message and is not added.
            for (int i = 0; i < 32; i++)
                app.Click("button8");
            app.Messages.Clear();
            app.Click("button8");
            AppHost.WaitFor(() => app.Messages.Count > 0);
            Assert.Contains("cannot exceed 32", app.Messages[0]);
            Assert.Equal(32, D.Data.AmpList.Count);
        }

        [Fact]
        public void Import_BringsTheConnectedAmplifiersAndTheirGroupsIn51()
        {
            Amps(a => new byte[] { 2, 0 }.CopyTo(a.Xmega, Amplifier.XmegaAmpMode));    // analog 2.0
            Hall(0);
            // CopyRealAMP on the OnLine page copies the connected amplifiers into the diagram
            // before button43 is pressed on the hall page. The checks then find both amplifiers
            // with their slot-0 presets, four groups, four lines and a 5.1 design. They also find
            // amplifier 0's mode bytes changed from the pair written first.
            app.Click("buttonWOnLine");
            app.Click("buttonCopyRealAMP");
            app.Click("buttonWHall");
            app.Click("button43");

            Assert.Equal(new[] { "0 SCR12 8F SCR12 8F", "1 SCR12 8F SCR12 8F" }, D.Data.AmpList.Select(a => a.Id + " " + a.Ports[0].PresetName + " " + a.Ports[1].PresetName));
            Assert.Equal(new[] { "L", "R", "C", "LFE" }, D.Data.GroupList.Select(g => g.Model.Trim()));
            Assert.Equal(4, D.Data.LineList.Count);
            Assert.Equal("5.1", D.GetParameter(P.AudioSystemDesign).Value);
            Assert.Equal(new byte[] { 0x45, 0x01 }, app.Mem(0, a => a.Xmega, Amplifier.XmegaAmpMode, 2));
        }

        [Fact]
        public void Import_ChannelsOnPresetsOutsideTheCatalogueStayUnwired()
        {
            // Amplifier 1: channel 1 on an empty slot, channel 2 on a preset the catalogue
            // decodes but no entry matches (no impedance digit).
            Amps(a =>
            {
                // Only the first amplifier is changed.
                if (a.Index != 0) return;
                PutPreset(a, 3, "CUSTOMF");
                // AddrPresetN selects slots 2 and 3 for its two channels: slot 2 is empty, and
                // slot 3 holds the unmatched name.
                new byte[] { 2, 3 }.CopyTo(a.Eeprom, Amplifier.AddrPresetN);
            });
            Hall(0);
            app.Click("buttonWOnLine");
            app.Click("buttonCopyRealAMP");
            app.Click("buttonWHall");
            app.Click("button43");

            Assert.Equal(2, D.Data.LineList.Count);
            // So the first amplifier's two ports stay unwired, and only the second amplifier's two
            // are wired.
            Assert.Equal(new[] { false, false, true, true }, D.Data.AmpList.SelectMany(a => a.Ports).Select(p => p.Node != null));
        }

        [Fact]
        public void OnLine_MismatchIsPinkAndWritingSetsPresetTypeAndSystem()
        {
            Amps(a =>
            {
                if (a.Index == 0) a.Eeprom[Amplifier.AddrPresetN] = 1;      // SUR8 8F on channel 1
                // Writes RSS into the first name record, after its length byte.
                Encoding.ASCII.GetBytes("RSS").CopyTo(a.Eeprom, Amplifier.AddrNames + 1);
                new byte[] { 2, 0 }.CopyTo(a.Xmega, Amplifier.XmegaAmpMode);
            });
            Hall(1);
            Apply(SpeakerGroupTypes.L, "SCREEN", "SCR12");
            app.Click("buttonWOnLine");
            app.Click("buttonCopyRealAMP");
            app.Click("buttonWConnections");
            var amp = D.Data.AmpList[0];
            Wire(amp, amp.Ports[0], G(SpeakerGroupTypes.L), G(SpeakerGroupTypes.L).Ports()[0]);
            app.Click("buttonWOnLine");
            Assert.Equal(new[] { "SUR8 8F", "SCR12 8F" }, Rows("dataGridWampReal", 6).Take(2));
            Assert.Equal(new[] { "SCR12 8F", "SCR12 8F" }, Rows("dataGridWampVirtual", 5).Take(2));
            // The real grid's column 6 holds the amplifier presets and the virtual grid's column 5
            // the diagram's. The first channel differs and is pink; the second matches and has no
            // colour.
            Assert.Equal(new[] { Color.Pink, Color.Empty }, app.Ui(() => new[] { Grid("dataGridWampReal")[6, 0].Style.BackColor, Grid("dataGridWampReal")[6, 1].Style.BackColor }));

            // Writing the diagram sets both channels to slot 0, names channel 0 L padded to three
            // characters and changes the mode bytes.
            app.Click("buttonCopyVirtAMP");
            Assert.Equal(new byte[] { 0, 0 }, app.Mem(0, a => a.Eeprom, Amplifier.AddrPresetN, 2));
            Assert.Equal("L  ", Encoding.ASCII.GetString(app.Mem(0, a => a.Eeprom, Amplifier.AddrNames + 1, 3)));
            Assert.Equal(new byte[] { 0x45, 0x01 }, app.Mem(0, a => a.Xmega, Amplifier.XmegaAmpMode, 2));
        }

        [Fact]
        public void Rack_RightClickChoosesTheAesLine()
        {
            Amps();
            Hall(0);
            app.Click("buttonWConnections");
            app.Click("button8");
            app.Click("button8");
            app.Click("buttonWRack");
            var amp = D.Data.AmpList[1];
            // The rack menu offers three choices; picking the second sets AESMode.
            var items = Menu("RackMenuList", "panelWRack", amp.RackPanel.Location + new Size(5, 5), "AES 9-16");
            Assert.Equal(new[] { "AES 1-8", "AES 9-16", "None" }, items);
            Assert.Equal(Drawing.AESModes.AES_9_16, amp.AESMode);

            // Amplifier 2 given amplifier 1's device: Cancel keeps both; OK clears amplifier 1's
            // id, and the rack is drawn with the one amplifier left in the chain.
            app.Click("buttonWConnections");
            // app.Answer answers the message box that the pick raises; with Cancel, both ids stay.
            app.Answer = DialogResult.Cancel;
            Menu("MenuList", "panel20", At(amp), "1 - DC600AE");
            Assert.Equal(new[] { 0, 1 }, D.Data.AmpList.Select(a => a.Id));
            app.Answer = DialogResult.OK;
            Menu("MenuList", "panel20", At(amp), "1 - DC600AE");
            app.Answer = DialogResult.Yes;
            // After OK, the first amplifier's id is -1, and the second, which was given its
            // device, holds id 0.
            Assert.Equal(new[] { -1, 0 }, D.Data.AmpList.Select(a => a.Id));
            app.Click("buttonWRack");
            Assert.Equal(new Point(50, 130), amp.RackPanel.Location);
        }

        [Fact]
        public void Project_SavedAndOpenedBringsBackDiagramGroupsAndParameters()
        {
            Hall(2);
            Apply(SpeakerGroupTypes.L, "SCREEN", "SCR12");
            app.Click("buttonWConnections");
            app.Click("button8");
            var amp = D.Data.AmpList.Single();
            Wire(amp, amp.Ports[1], G(SpeakerGroupTypes.L), G(SpeakerGroupTypes.L).Ports()[0]);
            // AESMode is set on the object directly, not through the rack menu.
            amp.AESMode = Drawing.AESModes.AES_1_8;
            string path = Path.Combine(Path.GetTempPath(), "h10-wizard.prj");
            // Any earlier file is deleted, AnswerFile supplies the path to the save dialog, and
            // button33 saves.
            File.Delete(path);
            app.AnswerFile(path);
            app.Click("button33");
            // Hall(4) changes the hall before button34 opens the file, so the checks pass only if
            // the file brings the saved state back.
            Hall(4);
            app.Click("button34");
            app.OnDialog = null;

            Assert.Equal("2", D.GetParameter(P.ScreenWallLeft).Value);
            Assert.Equal(new[] { "SCR12", "SCR12" }, G(SpeakerGroupTypes.L).Speakers.Select(s => s.Model));
            amp = D.Data.AmpList.Single();
            Assert.Equal(Drawing.AESModes.AES_1_8, amp.AESMode);
            // OtherNode of port 1's node leads to a port of the L group, so the saved line
            // survived the round trip.
            Assert.Same(G(SpeakerGroupTypes.L), amp.Ports[1].Node.OtherNode().Port.Entity);
            Assert.Equal("SCR12 8F", amp.Ports[1].PresetName);
        }
    }
}
