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
    /// <summary>The Configuration page: reading the group, saving, loading, copying and applying.</summary>
    [Collection("App")]
    public class ConfigurationTests
    {
        private readonly AppHost app;

        public ConfigurationTests(AppHost app)
        {
            this.app = app;
        }

        /// <summary>
        /// Flattens a tree depth-first, one node per line, each level indented two spaces more than
        /// its parent, so a node's children follow it; an empty collection gives "". A System root
        /// with one child "1" gives "System\n  1\n".
        /// </summary>
        private static string Dump(TreeNodeCollection nodes, string indent = "")
        {
            string s = "";
            foreach (TreeNode n in nodes)
                s += indent + n.Text + "\n" + Dump(n.Nodes, indent + "  ");
            return s;
        }

        private string Tree(string name) => app.Ui(() => Dump(app.Get<TreeView>(name).Nodes));

        private string Text(string control) => app.Ui(() => app.Get<Control>(control).Text);

        private bool Enabled(string button) => app.Ui(() => app.Get<Button>(button).Enabled);

        /// <summary>
        /// Walks path as child indexes from the roots, so (0, 1, 1) is the second child of the
        /// second child of the first root, and selects the last node reached; an empty path selects
        /// null. Setting SelectedNode raises the tree's selection event, and the tests rely on that
        /// to update the labels and copy buttons.
        /// </summary>
        private void Select(string tree, params int[] path)
        {
            app.Ui(() =>
            {
                TreeNodeCollection nodes = app.Get<TreeView>(tree).Nodes;
                TreeNode n = null;
                foreach (int i in path)
                    nodes = (n = nodes[i]).Nodes;
                app.Get<TreeView>(tree).SelectedNode = n;
            });
        }

        /// <summary>EQ, delay, type and name, and preset body of one channel in the stand-in.</summary>
        private string Channel(int amp, int ch)
        {
            lock (app.Amps.Sync)
            {
                byte[] e = app.Amps.Amplifiers[amp].Eeprom;
                // Each channel has a 24-byte EQ record, a 2-byte delay and an 11-byte name at its
                // own offset (for ch 1, EQ starts at AddrEq + 24), and its preset is the slot
                // whose number is stored at AddrPresetN + ch. Because the slot is found through
                // that number, two channels compare equal when their preset bodies match, even if
                // they sit in different slots.
                return BitConverter.ToString(e, Amplifier.AddrEq + 24 * ch, 24) + BitConverter.ToString(e, Amplifier.AddrDelay + 2 * ch, 2) + BitConverter.ToString(e, Amplifier.AddrNames + 11 * ch, 11)
                    + BitConverter.ToString(e, Amplifier.AddrPresets + Amplifier.PresetSize * e[Amplifier.AddrPresetN + ch], Amplifier.PresetSize);
            }
        }

        /// <summary>Cinema mode and audio system, alias, group gains, DSP selector and input gain copies, and both channels.</summary>
        private string Memory(int amp)
        {
            Amplifier a = app.Amps.Amplifiers[amp];
            lock (app.Amps.Sync)
                return BitConverter.ToString(a.Xmega, 0, 8) + BitConverter.ToString(a.Eeprom, Amplifier.AddrNames + 22, 11) + BitConverter.ToString(a.Eeprom, Amplifier.AddrGroupGain, 4)
                    + BitConverter.ToString(a.Eeprom, 0x205 * 4 + 70, 8) + BitConverter.ToString(a.Eeprom, 0x208 * 4 + 70, 8) + Channel(amp, 0) + Channel(amp, 1);
        }

        /// <summary>
        /// Callers already hold Amps.Sync, both inside Reconnect's tuning and around prepare.
        /// </summary>
        private static void Put(Amplifier a, int addr, byte[] data) => data.CopyTo(a.Eeprom, addr);

        /// <summary>
        /// A new stand-in, set unlike its defaults when tuned (cinema mode, Digital 2.0, and on the
        /// first amplifier EQ, delay, group and input gains, type and name, alias and preset
        /// RTRIP1 in slot 2), then set by prepare, and the program connected to it by its address.
        /// </summary>
        private void Reconnect(bool tuned, Action<Amplifier, Amplifier> prepare = null)
        {
            app.StartAmps();
            if (tuned)
                lock (app.Amps.Sync)
                {
                    foreach (var b in app.Amps.Amplifiers)
                    {
                        // Every fourth EQ byte of the 12 bands is set to 0x7F, so each band starts
                        // off; only the first band of the first amplifier is overwritten below.
                        for (int i = 0; i < 12; i++)
                            b.Eeprom[Amplifier.AddrEq + 4 * i] = 0x7F;     // bands off as the program writes them
                        b.Xmega[Amplifier.XmegaStatus] = 2;
                        b.Xmega[Amplifier.XmegaAmpMode] = 0x42;
                        b.Xmega[Amplifier.XmegaAmpMode + 1] = 0;
                    }
                    var a = app.Amps.Amplifiers[0];
                    Put(a, Amplifier.AddrEq, new byte[] { 0x81, 0x40, 0x86, 0x05 });
                    Put(a, Amplifier.AddrDelay, new byte[] { 0xE0, 0x01 });
                    Put(a, Amplifier.AddrGroupGain, new byte[] { 0xFB, 0, 0xFD });
                    Put(a, 0x209 * 4 + 70, Functions.VolumeTo4Bytes(-6));
                    Put(a, Amplifier.AddrNames, Encoding.ASCII.GetBytes("\u0007LSSSide"));
                    Put(a, Amplifier.AddrNames + 22, Encoding.ASCII.GetBytes("\u0004HALL"));
                    // Channel 0 points to preset slot 2, which gets a recognisable body (byte i =
                    // i * 7, e.g. byte 11 = 77) behind its 11-byte name record.
                    a.Eeprom[Amplifier.AddrPresetN] = 2;
                    int slot = Amplifier.AddrPresets + Amplifier.PresetSize * 2;
                    for (int i = 11; i < Amplifier.PresetSize; i++)
                        a.Eeprom[slot + i] = (byte)(i * 7);
                    Put(a, slot, Encoding.ASCII.GetBytes("\u0006RTRIP1"));
                }
            // prepare runs after the tuning and under the same lock, so it can overwrite tuned
            // values before the program reads anything.
            lock (app.Amps.Sync)
                prepare?.Invoke(app.Amps.Amplifiers[0], app.Amps.Amplifiers[1]);
            app.Click("buttonNetwork");
            // Connecting by typed address skips the search that AppHost.Connect does. The wait
            // ends only once the group is connected, reading has finished and both amplifiers are
            // in the room grid.
            app.Ui(() => app.Get<ComboBox>("comboBoxIP").Text = AppHost.Ip);
            app.Click("buttonConnect");
            AppHost.WaitFor(() => Interface.ConnectedToGroup && !Interface.ReadingData && app.Ui(() => app.Get<DataGridView>("dataGridRoom").Rows.Count) == 2);
        }

        [Fact]
        public void ReadShowsEachChannelWithItsPresetAndCopiesOnlyBetweenNodesOfOneLevel()
        {
            Reconnect(true);
            app.Click("buttonConfig");
            // Only the start of the tree is compared: system, the amplifier with its alias, the
            // channel with its name, delay, gains, preset, then the first EQ band.
            Assert.StartsWith("System CinemaMode Digital 2.0\n  1  ID=0  DC600 (HALL)\n    1  Channel  LSSSide\n      Delay 10 ms\n      InGain 0.00\n      Gain 5.30\n"
                + "      Preset  RTRIP1\n      Eqaliser\n        1 Band  On  Peak  126 Hz  G=3  Q=0.7\n", Tree("treeViewAmpConfig"));
            // The preset read into the configuration must be the whole slot that the channel's
            // preset number points to, name and body byte for byte.
            lock (app.Amps.Sync)
                Assert.Equal(new ArraySegment<byte>(app.Amps.Amplifiers[0].Eeprom, Amplifier.AddrPresets + Amplifier.PresetSize * 2, Amplifier.PresetSize),
                    app.Get<Configuration>("AmpConfig").AMPlist[0].PL[0].BinData);

            // With both roots selected, button17 copies the whole read configuration into the file
            // tree.
            Select("treeViewAmpConfig", 0);
            Select("treeViewFileConfig", 0);
            Assert.True(Enabled("button17"));
            Assert.False(Enabled("button16"));          // the file side has nothing to copy yet
            app.Click("button17");
            // A channel on one side and a root on the other are nodes of different levels, so
            // neither copy button is enabled, though the labels still name the selected channel.
            Select("treeViewAmpConfig", 0, 0, 0);
            Assert.Equal("1  ID=0  DC600 (HALL) 1  Channel  LSSSide", Text("label17") + " " + Text("label70"));
            Assert.False(Enabled("button16") || Enabled("button17"));
            // The second channel of the file's second amplifier is also a channel node, so copying
            // becomes possible both ways.
            Select("treeViewFileConfig", 0, 1, 1);
            Assert.Equal("2  ID=1  DC600 (AMP2) 2  Channel  LFE", Text("label30") + " " + Text("label71"));
            Assert.True(Enabled("button16") && Enabled("button17"));
            Reconnect(false);
        }

        [Fact]
        public void SavedConfigurationLoadsBackAndApplyRestoresTheAmplifiers()
        {
            Reconnect(true);
            string before = Memory(0) + Memory(1);
            app.Click("buttonConfig");
            string read = Tree("treeViewAmpConfig");
            Select("treeViewAmpConfig", 0);
            Select("treeViewFileConfig", 0);
            app.Click("button17");
            app.Ui(() => app.Get<TextBox>("textBoxComent").Text = "Hall 2, h9");
            // Raising Validating, as focus leaving the box would, hands the typed comment over
            // before the save.
            app.Raise("textBoxComent", "OnValidating", new System.ComponentModel.CancelEventArgs());
            // The file dialog is answered with a full path in the working folder, deleted first so
            // the save creates it anew.
            string file = Path.GetFullPath("h9-config.cfg");
            File.Delete(file);
            app.AnswerFile(file);
            app.Click("button11");

            Reconnect(false);
            app.Click("buttonConfig");
            // Loading twice lets the check on Loaded below require that its handler was attached
            // only once.
            app.Click("button10");
            app.Click("button10");
            // The load may finish after the click returns, so the test waits until the file tree
            // equals the first read.
            AppHost.WaitFor(() => Tree("treeViewFileConfig") == read);
            Assert.Equal("Hall 2, h9", Text("textBoxComent"));
            Assert.Single(((Delegate)typeof(Configuration).GetField("Loaded", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app.Get<Configuration>("FileConfig"))).GetInvocationList());
            Select("treeViewAmpConfig", 0);
            Select("treeViewFileConfig", 0);
            app.Click("button16");
            app.Click("button20");
            // Channel finds the preset through the stored preset number, so the comparison holds
            // although RTRIP1 now lies in slot 0 rather than 2.
            Assert.Equal(before, Memory(0) + Memory(1));    // RTRIP1 written into free slot 0
            app.Click("button25");
            Assert.Equal(read, Tree("treeViewAmpConfig"));
            app.Click("button10");
            app.Click("button18");
            // Loading and then clearing the file side with button18 leaves only the System root.
            Assert.Equal("System\n", Tree("treeViewFileConfig"));
            File.Delete(file);
            Reconnect(false);
        }

        [Fact]
        public void PresetThatCannotBeReadIsReadAgainOnRetry()
        {
            Reconnect(false);
            // The message list is shared across the collection, so only messages after this count
            // belong to this test.
            int was = app.Messages.Count;
            string[] After()
            {
                lock (app.Messages)
                    return app.Messages.Skip(was).ToArray();
            }
            lock (app.Amps.Sync)
            {
                // The second amplifier's first slot gets a pattern (byte i = i * 3), so the
                // retried read can be told apart from an empty one.
                for (int i = 11; i < Amplifier.PresetSize; i++)
                    app.Amps.Amplifiers[1].Eeprom[Amplifier.AddrPresets + i] = (byte)(i * 3);
                app.Amps.Amplifiers[1].Id = 0x55;   // the second amplifier no longer answers
            }
            app.Answer = DialogResult.Ignore;       // the user ignores each connection error
            IAsyncResult read = app.Form.BeginInvoke((Action)(() => app.Click("buttonConfig")));
            try
            {
                // Three boxes for its selector read, then three for each of the preset's two reads, three times.
                AppHost.WaitFor(() => After().Count(m => m == "Connection Error!") == 21, 120000);
                lock (app.Amps.Sync)
                    app.Amps.Amplifiers[1].Id = 1;  // it answers again, and the user picks Retry
                app.Answer = DialogResult.Retry;
                AppHost.WaitFor(() => read.IsCompleted);
                // Assert.Single with a value requires exactly one matching entry, so the retry
                // prompt appeared once.
                Assert.Single(After(), "Preset reading error. Retry?");
                Assert.Equal(app.Mem(1, a => a.Eeprom, Amplifier.AddrPresets + 11, Amplifier.PresetSize - 11),
                    app.Get<Configuration>("AmpConfig").AMPlist[1].PL[0].BinData.Skip(11));
            }
            finally
            {
                // Cancel closes any prompt still open if an assertion failed, and the defaults are
                // restored for the rest of the collection.
                app.Answer = DialogResult.Cancel;
                AppHost.WaitFor(() => read.IsCompleted);
                app.Answer = DialogResult.Yes;
                lock (app.Amps.Sync)
                    app.Amps.Amplifiers[1].Id = 1;
                Reconnect(false);
            }
        }

        [Fact]
        public void ChannelCopiedTwiceKeepsItsPresetAndAnAmplifierOfOtherFirmwareIsSkipped()
        {
            Reconnect(true);
            app.Click("buttonConfig");
            Select("treeViewAmpConfig", 0);
            Select("treeViewFileConfig", 0);
            app.Click("button17");
            Configuration file = app.Get<Configuration>("FileConfig");
            // A copy of the file's second amplifier's first preset, to show that the next copy
            // leaves it alone.
            byte[] shared = (byte[])file.AMPlist[1].PL[0].BinData.Clone();
            file.AMPlist[1].Fw = 3;                         // the file's second amplifier of other firmware
            Select("treeViewAmpConfig", 0, 0, 0);
            Select("treeViewFileConfig", 0, 1, 1);
            app.Click("button17");
            Assert.Equal(shared, file.AMPlist[1].PL[0].BinData);    // its first channel's preset untouched
            string first = Memory(0);
            // Both channels of the second amplifier receive the file's first channel, the tuned
            // LSSSide with preset RTRIP1.
            foreach (int ch in new[] { 0, 1 })
            {
                Select("treeViewFileConfig", 0, 0, 0);
                Select("treeViewAmpConfig", 0, 1, ch);
                app.Click("button16");
            }
            Assert.Equal("C  ", app.Get<Configuration>("FileConfig").AMPlist[1].CL[0].Type);
            // Firmware 9 against the file's 2 makes apply skip the first amplifier with the
            // message checked below. Its memory must stay as it was, while both channels of the
            // second amplifier take on the copied channel.
            app.Get<Configuration>("AmpConfig").AMPlist[0].Fw = 9;
            app.Click("button20");
            Assert.Contains("Incompatible versions: 2 9", app.Messages);
            Assert.Equal(first, Memory(0));
            Assert.Equal(Channel(0, 0), Channel(1, 0));
            Assert.Equal(Channel(0, 0), Channel(1, 1));
            Reconnect(false);
        }

        [Fact]
        public void ApplyFindsAPresetNamedInCyrillicAndKeepsTheInputGainsOfThisConfigurationNotOfAnEarlierOne()
        {
            // RTRIP1 renamed in Cyrillic (5 letters, 10 bytes), as the amplifier keeps it
            Reconnect(true, (a, b) => Put(a, Amplifier.AddrPresets + Amplifier.PresetSize * 2, Encoding.UTF8.GetBytes("\u000aДИНАМ")));
            string before = Memory(0);
            app.Click("buttonConfig");
            app.Click("button20");
            Assert.Equal(before, Memory(0));                // the preset is found by its name, not written again
            Reconnect(false);
            app.Click("buttonConfig");
            app.Click("button20");
            lock (app.Amps.Sync)
                Assert.Equal("00-80-00-00", BitConverter.ToString(app.Amps.Amplifiers[0].Eeprom, 0x209 * 4 + 70, 4));
            Reconnect(false);
        }

        [Fact]
        public void ApplyOfAPresetToAnAmplifierWithNoFreeCellStopsWithAMessage()
        {
            Reconnect(true, (a, b) =>
            {
                // Every slot of the second amplifier gets a distinct name, FULL00, FULL01 and so
                // on, each six characters behind its length byte, so none is named RTRIP1.
                for (int s = 0; s < Amplifier.PresetCount; s++)
                    Put(b, Amplifier.AddrPresets + Amplifier.PresetSize * s, Encoding.ASCII.GetBytes("\u0006FULL" + s.ToString("00")));
            });
            byte[] presets = app.Mem(1, a => a.Eeprom, Amplifier.AddrPresets, Amplifier.PresetSize * Amplifier.PresetCount);
            app.Click("buttonConfig");
            Select("treeViewAmpConfig", 0);
            Select("treeViewFileConfig", 0);
            app.Click("button17");
            Select("treeViewFileConfig", 0, 0, 0);
            Select("treeViewAmpConfig", 0, 1, 0);
            app.Click("button16");
            // Queued so the test thread keeps running while apply shows its error box, which the
            // watcher answers.
            IAsyncResult applied = app.Form.BeginInvoke((Action)(() => app.Click("button20")));
            AppHost.WaitFor(() => applied.IsCompleted);     // the apply's window closes, its thread has not died
            Assert.Contains("Error. No free preset cell in amplifier 1 for preset RTRIP1", app.Messages);
            // Nothing is written: the slots are unchanged and both channels' preset numbers stay
            // 0.
            Assert.Equal(presets, app.Mem(1, a => a.Eeprom, Amplifier.AddrPresets, Amplifier.PresetSize * Amplifier.PresetCount));
            Assert.Equal(new byte[] { 0, 0 }, app.Mem(1, a => a.Eeprom, Amplifier.AddrPresetN, 2));
            Reconnect(false);
        }
    }
}
