using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using FakeAmp;
using Xunit;

namespace Cinema.Tests
{
    /// <summary>The Debug page (logs, device tools), the colour scheme and the Test page.</summary>
    [Collection("App")]
    public class DebugTests
    {
        private readonly AppHost app;
        private string file;

        public DebugTests(AppHost app)
        {
            this.app = app;
        }

        private string[] Items() => app.Ui(() => app.Get<ListBox>("listBox1").Items.Cast<string>().ToArray());

        private string Text(string box) => app.Ui(() => app.Get<TextBox>(box).Text);

        [Fact]
        public void LogsShowDecodeClearAndSave()
        {
            app.Connect();
            app.Click("buttonDebug");
            app.Click("button2");
            Assert.Contains("MultiSearch", Items());
            app.Click("button4");
            // Finds the first sent frame whose two hex characters, 29 places after the '>', read
            // 52; 0x52 is ASCII R, which the decoder box must then show.
            int send = Array.FindIndex(Items(), l => l.Contains("Send: [") && l.Substring(l.IndexOf('>') + 29, 2) == "52");
            app.Ui(() => app.Get<ListBox>("listBox1").SelectedIndex = send);
            Assert.Equal("R", Text("textBox21"));
            Assert.Contains(Text("textBox20"), new[] { "0", "1" });
            file = Path.Combine(Path.GetTempPath(), "debug-log.txt");
            app.AnswerFile(file);
            app.Click("button19");
            // The saved file must hold exactly the listed lines, in the same order.
            Assert.Equal(Items(), File.ReadAllLines(file));
            app.Click("button1");
            app.Click("button5");
            Assert.Empty(Items());
            Assert.Empty(UDPnet.UDPLog.ToArray());
        }

        [Fact]
        public void DeviceToolsReadEepromAndWriteTheSelector()
        {
            app.Connect();
            // Four known bytes at EEPROM address 100 of the second amplifier, read back through
            // the address, length and amplifier boxes and matched at the end of the last EEPROM
            // log line.
            lock (app.Amps.Sync)
                new byte[] { 1, 2, 3, 4 }.CopyTo(app.Amps.Amplifiers[1].Eeprom, 100);
            app.Ui(() => { app.Get<TextBox>("textBox4").Text = "100"; app.Get<TextBox>("textBox5").Text = "4"; app.Get<TextBox>("textBox18").Text = "1"; });
            app.Click("button12");
            Assert.EndsWith("EEPROM " + Functions.BytesToHex(new byte[] { 1, 2, 3, 4 }), Log.ToArray().Last(l => l.Contains("EEPROM ")));
            app.Ui(() => app.Get<TextBox>("textBox2").Text = "3");
            // Writing 3 through textBox2 must land in the first amplifier's DSP selector word.
            app.Click("button14");
            lock (app.Amps.Sync)
                Assert.Equal(3, app.Amps.Amplifiers[0].Word(Amplifier.PDspSelect0));
        }

        [Fact]
        public void ColourSchemeTogglesAndIsReadBackAtStart()
        {
            bool light = Interface.ColorLight;
            var before = app.Ui(() => app.Form.BackColor);
            app.Click("buttonColor");
            Assert.NotEqual(before, app.Ui(() => app.Form.BackColor));
            // A fresh DataClass loaded again proves the toggle was saved; toggling back restores
            // the first colours for later tests.
            AppConfig.Data = new AppConfig.DataClass();
            AppConfig.Load();
            Assert.Equal(!light, Interface.ColorLight);
            app.Click("buttonColor");
            Assert.Equal(before, app.Ui(() => app.Form.BackColor));
        }

        [Fact]
        public void TestPageListsImagesAndZoomsAndPansThePicture()
        {
            app.Click("buttonTest");
            app.Click("button15");
            Assert.Equal(3, app.Ui(() => app.Get<ListView>("listView1").SmallImageList.Images.Count));
            app.Click("button21");
            Panel panel = app.Get<Panel>("panel2");
            app.Ui(() => panel.ContextMenuStrip.Items[0].PerformClick());
            Assert.NotNull(app.Ui(() => panel.BackgroundImage));
            int width = app.Ui(() => panel.Width);
            app.Click("button44");
            // button44 zooms by 1.2, truncated to int, so a 500-pixel panel becomes 600.
            Assert.Equal((int)(width * 1.2f), app.Ui(() => panel.Width));
            int left = app.Ui(() => panel.Left);
            // A left-button drag from x 10 to x 30 must move the panel 20 pixels right.
            app.Raise("panel2", "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0));
            app.Raise("panel2", "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 30, 10, 0));
            app.Raise("panel2", "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 30, 10, 0));
            Assert.Equal(left + 20, app.Ui(() => panel.Left));
            app.Click("button54");
            AppHost.WaitFor(() => Text("textBox10") == "start ++++++++++ done");
            app.Click("buttonWSpeakerTest");
            // The socket test binds the program's one address; a second test finds the port free.
            app.Click("button58");
            app.Click("button58");
            // The progress demo runs no finaliser of an earlier job, here the connect's, which
            // fills the group grid and sets the hint.
            app.Connect();
            app.Click("buttonTest");
            string hint = app.Ui(() => app.Get<Label>("label1").Text);
            app.Click("button40");
            // The wait gives the demo a second to change the hint if it would.
            System.Threading.Thread.Sleep(1000);
            Assert.Equal(hint, app.Ui(() => app.Get<Label>("label1").Text));
        }
    }
}
