/*
 * Checks the Network page. A search lists the module once, and picking it stores and shows its
 * address. The device IP dialog reads the module afresh and writes new settings. Connecting by
 * typed address fills one room-grid row per amplifier, and failed or refused connections leave the
 * expected messages. Tests that change or stop the amplifiers call StartAmps in a finally block,
 * so later tests in the shared collection meet the amplifiers as started.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Cinema.Tests
{
    [Collection("App")]
    public class NetworkTests
    {
        private readonly AppHost app;

        public NetworkTests(AppHost app)
        {
            this.app = app;
        }

        private DataGridView Found => app.Get<DataGridView>("dataGridView1");

        /// <summary>
        /// Returns a row's cell values in column order, so a whole row is compared with one array.
        /// </summary>
        private object[] Row(DataGridView grid, int row)
        {
            return app.Ui(() => grid.Rows[row].Cells.Cast<DataGridViewCell>().Select(c => c.Value).ToArray());
        }

        private void Search()
        {
            app.Click("buttonNetwork");
            app.Click("buttonSearch");
            AppHost.WaitFor(() => app.Ui(() => Found.Rows.Count) > 0);
        }

        [Fact]
        public void SearchListsTheModuleOnce()
        {
            Search();
            app.Click("buttonSearch");
            AppHost.WaitFor(() => app.Ui(() => Found.Rows.Count) > 0);
            // Two seconds give a late duplicate answer time to arrive before the single row is
            // counted.
            Thread.Sleep(2000);
            Assert.Equal(1, app.Ui(() => Found.Rows.Count));
            Assert.Equal(new object[] { "02:00:00:00:00:01", AppHost.Ip, 1500, "MAG-DC" }, Row(Found, 0));
        }

        [Fact]
        public void PickPutsItsIpOnTopAndSetsItsType()
        {
            // Another address goes to the top first, so the next check proves that the picked
            // address was moved above it.
            Interface.IpListAddToTop("192.0.2.9");
            Search();
            app.Raise("dataGridView1", "OnClick");
            Assert.Equal(AppHost.Ip, AppConfig.Data.IpList[0]);
            Assert.Contains("<string>" + AppHost.Ip + "</string>", File.ReadAllText("config.ini"));
            Assert.Equal(AppHost.Ip, app.Ui(() => app.Get<ComboBox>("comboBoxIP").Text));
            Assert.True(app.Ui(() => app.Get<Button>("buttonConnect").Enabled && app.Get<Button>("buttonEQ").Enabled));
            // _port is private and static in TCPnet, so it is read by reflection; picking the
            // module must set it to the AmpTypes.DC value.
            Assert.Equal((int)AmpTypes.DC, typeof(TCPnet).GetField("_port", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
        }

        [Fact]
        public void DeviceIpDialogWritesTheModulesPacks()
        {
            Search();
            // Renamed after the search read it: the dialog reads the module afresh.
            lock (app.Amps.Sync)
                System.Text.Encoding.ASCII.GetBytes("Hall3").CopyTo(app.Amps.Cloud, 2);
            // Copies of both blocks let the Cancel pass prove that the dialog wrote nothing.
            byte[] basic = (byte[])app.Amps.Basic.Clone(), cloud = (byte[])app.Amps.Cloud.Clone();
            bool ok = false;
            string shown = null;
            // Runs for each dialog shown. It reads Form2's private fields by reflection and
            // records the room name only the first time, through ??. It fills in new settings only
            // once ok is set, then presses OK or Cancel.
            app.OnDialog = f =>
            {
                FieldInfo[] fields = typeof(Form2).GetFields(BindingFlags.NonPublic | BindingFlags.Instance);
                Control Field(string name) => (Control)fields.First(x => x.Name == name).GetValue(f);
                shown = shown ?? Field("textBoxRoomName").Text;
                if (ok)
                {
                    Field("textBoxIP").Text = "127.0.0.1";
                    Field("textBoxMask").Text = "255.255.0.0";
                    Field("textBoxGW").Text = "192.0.2.2";
                    Field("textBoxRoomName").Text = "Hall2";
                }
                // Button.OnClick is protected, so it is invoked by reflection with
                // EventArgs.Empty, as a click would raise it.
                typeof(Button).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Field(ok ? "buttonOK" : "buttonCancel"), new object[] { System.EventArgs.Empty });
            };
            try
            {
                app.Click("buttonDeviceIP");
                Assert.Equal("Hall3", shown);
                lock (app.Amps.Sync)
                {
                    Assert.Equal(basic, app.Amps.Basic);
                    Assert.Equal(cloud, app.Amps.Cloud);
                }
                ok = true;
                app.Click("buttonDeviceIP");
                // After OK, the found grid is waited on until it shows a row again, now with the
                // new address in its second cell.
                AppHost.WaitFor(() => app.Ui(() => Found.Rows.Count) > 0);
                Assert.Equal(new object[] { "02:00:00:00:00:01", "127.0.0.1", 1500, "MAG-DC" }, Row(Found, 0));
                lock (app.Amps.Sync)
                {
                    // The 12 bytes from offset 9 of the Basic block must match a fixed table, and
                    // the Cloud name field must read the new name.
                    Assert.Equal(new byte[] { 1, 0, 0, 127, 2, 2, 0, 192, 0, 0, 255, 255 }, app.Amps.Basic.Skip(9).Take(12).ToArray());
                    Assert.Equal("Hall2", System.Text.Encoding.ASCII.GetString(app.Amps.Cloud, 2, 5));
                }
                Assert.Equal("Hall2", UDPnet.DeviceList["02:00:00:00:00:01"].RoomName);
                // The rescan enables Room, which connects to the group from the grid.
                Assert.True(app.Ui(() => app.Get<Button>("buttonRoom").Enabled));
                app.Click("buttonRoom");
                // Waits until the group connection has finished reading and the room grid has its
                // two rows.
                AppHost.WaitFor(() => Interface.ConnectedToGroup && !Interface.ReadingData && app.Ui(() => app.Get<DataGridView>("dataGridRoom").Rows.Count) == 2);
            }
            finally
            {
                app.OnDialog = null;
                app.StartAmps();
            }
        }

        [Fact]
        public void ConnectByTypedIpShowsOneRowPerAmplifier()
        {
            // The second amplifier's channels use slot 0, which holds a preset of the catalogue.
            lock (app.Amps.Sync)
                System.Text.Encoding.ASCII.GetBytes("\u0008SCR12 8F").CopyTo(app.Amps.Amplifiers[1].Eeprom, FakeAmp.Amplifier.AddrPresets);
            // The first character written just above is a length byte of 8, ahead of the
            // eight-character preset name; this is the layout PutPreset in WizardTests writes.
            try
            {
                app.Click("buttonNetwork");
                app.Ui(() => app.Get<ComboBox>("comboBoxIP").Text = AppHost.Ip);
                app.Click("buttonConnect");
                DataGridView room = app.Get<DataGridView>("dataGridRoom");
                // Waits for the second row's name as well as the row count, so that the rows are
                // compared only once they are filled.
                AppHost.WaitFor(() => Interface.ConnectedToGroup && app.Ui(() => room.Rows.Count) == 2 && "AMP2".Equals(Row(room, 1)[3]));
                Assert.Equal(new object[] { 1, 0, AmpModels.DC600, "AMP1", "L  ", "R  ", 1, 2, "01 00 00 00 00 01", "-", "- " }, Row(room, 0));
                Assert.Equal(new object[] { 2, 1, AmpModels.DC600, "AMP2", "C  ", "LFE", 1, 2, "01 00 00 00 00 02", "-", "- " }, Row(room, 1));
                // Only the second amplifier's two channels resolve to a catalogue speaker; the
                // first amplifier's stay null.
                Assert.Equal(new[] { null, null, "SCR12", "SCR12" }, TCPnet.DeviceList.Values.SelectMany(d => d.CL).Select(c => c.Speaker));
            }
            finally
            {
                app.StartAmps();
            }
        }

        [Fact]
        public void FailedConnectBlamesTheIpSettingsOnlyForThisPcsOwnAddress()
        {
            string[] After(int n)
            {
                lock (app.Messages)
                    return app.Messages.Skip(n).ToArray();
            }
            const string retry = "Connection error count exceeded try limit. Retry connect or cancel ?";
            app.Click("buttonNetwork");
            int was = app.Messages.Count;
            app.Ui(() => app.Get<ComboBox>("comboBoxIP").Text = "192.0.2.2");   // the peer, where no amplifier listens
            app.Click("buttonConnect");
            // That failure gives error 024, but neither error 030 nor the retry prompt.
            Assert.Contains("Error 024. Device not responce TCP request.", After(was));
            Assert.DoesNotContain(After(was), m => m.StartsWith("Error 030") || m == retry);
            // With the amplifiers stopped, connecting to this PC's own address gives error 030 and
            // the retry prompt instead of error 024.
            app.Amps.Stop();
            try
            {
                app.Click("buttonNetwork");
                was = app.Messages.Count;
                app.Ui(() => app.Get<ComboBox>("comboBoxIP").Text = AppHost.Ip);
                app.Click("buttonConnect");
                Assert.Contains(After(was), m => m.StartsWith("Error 030. Can't connect to amplifier (ip setings error)."));
                Assert.Contains(retry, After(was));
                Assert.DoesNotContain("Error 024. Device not responce TCP request.", After(was));
            }
            finally
            {
                app.StartAmps();
            }
        }

        [Fact]
        public void UnsupportedModelIsRefused()
        {
            // Starts the amplifiers with a model code the program refuses; after the message, the
            // program stays on the Network section.
            app.StartAmps("--model-code 9");
            try
            {
                app.Click("buttonNetwork");
                app.Ui(() => app.Get<ComboBox>("comboBoxIP").Text = AppHost.Ip);
                app.Click("buttonConnect");
                AppHost.WaitFor(() => app.Messages.Contains("Amplifier not supported by this software."));
                Assert.Equal(Interface.Sections.Network, Interface.Section);
            }
            finally
            {
                app.StartAmps();
            }
        }

        [Fact]
        public void BackToNetworkDropsTheGroup()
        {
            app.Connect();
            // Returning to Network empties DeviceList, drops the group and disables the four
            // sections that need a connection.
            app.Click("buttonNetwork");
            Assert.Empty(TCPnet.DeviceList);
            Assert.False(Interface.ConnectedToGroup);
            foreach (string b in new[] { "buttonRoom", "buttonMaping", "buttonControl", "buttonEQ" })
                Assert.False(app.Ui(() => app.Get<Button>(b).Enabled), b);
        }
    }
}
