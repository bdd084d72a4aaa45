/*
 * Exercises the Update page. Images written to Firmware.Folder are compared with the builds each
 * amplifier keeps, ticked in dataGridUpdate and installed, and the restore and boot-loader steps
 * are checked in amplifier memory. Image writes a file named for the model and chip that holds a
 * three-byte build and 297 data bytes. Newer raises a build by one in its last byte. Tests that
 * change amplifier state put it back in finally.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using FakeAmp;
using Xunit;

namespace Cinema.Tests
{
    /// <summary>The Update page: firmware images beside the program, the boot loader of the stand-in.</summary>
    [Collection("App")]
    public class UpdateTests
    {
        private readonly AppHost app;

        public UpdateTests(AppHost app)
        {
            this.app = app;
        }

        Amplifier Amp(int i) => app.Amps.Amplifiers[i];

        /// <summary>The build the amplifier keeps for chip 0 (CP) or 1 (AP).</summary>
        byte[] Build(int amp, int chip)
        {
            // Builds are three bytes each, so chip 1's starts 3 bytes after chip 0's.
            return app.Mem(amp, a => a.Eeprom, Amplifier.AddrBuild + 3 * chip, 3);
        }

        /// <summary>
        /// For example, 1, 2, 3 becomes 1, 2, 4; a last byte of 255 wraps to 0.
        /// </summary>
        static byte[] Newer(byte[] b) => new byte[] { b[0], b[1], (byte)(b[2] + 1) };

        /// <summary>
        /// Two decimal digits per byte, so 1, 2, 4 reads 010204, the form in which the grid shows
        /// builds.
        /// </summary>
        static string Text(byte[] b) => string.Concat(b.Select(x => x.ToString("d2")));

        /// <summary>Writes the stand-in model's image for the chip: its build, then 297 bytes (3 blocks).</summary>
        static void Image(string chip, byte[] build)
        {
            Directory.CreateDirectory(Firmware.Folder);
            // The data bytes are (byte)i for i from 0 to 296, so they run 0 to 255 and then 0 to
            // 40.
            File.WriteAllBytes(Path.Combine(Firmware.Folder, "DC600_" + chip + ".bin"), build.Concat(Enumerable.Range(0, 297).Select(i => (byte)i)).ToArray());
        }

        DataGridView Find()
        {
            app.Connect();
            app.Click("buttonUpdate");
            app.Click("button22");
            return app.Get<DataGridView>("dataGridUpdate");
        }

        void Tick(int col, int row) => app.Raise("dataGridUpdate", "OnCellClick", new DataGridViewCellEventArgs(col, row));

        object Cell(int col, int row) => app.Ui(() => app.Get<DataGridView>("dataGridUpdate")[col, row].Value);

        bool Green(int col, int row) => app.Ui(() => app.Get<DataGridView>("dataGridUpdate")[col, row].Style.BackColor == Color.LimeGreen);

        [Fact]
        public void FindShowsNewerBuildsGreenAndTicksOneAtATime()
        {
            app.Connect();
            byte[] cp = Build(0, 0);
            Image("CP", Newer(cp));
            Image("AP", Build(0, 1));
            byte was = Build(1, 0)[0];
            lock (app.Amps.Sync)
                Amp(1).Eeprom[Amplifier.AddrBuild] = 99;   // amplifier 1 has a CP newer than the image
            try
            {
                DataGridView grid = Find();
                Assert.Equal(2, app.Ui(() => grid.RowCount));
                // Column 4 holds the installed build and column 5 the image's; for row 1, whose
                // amplifier got the newer build, column 5 reads 000000.
                Assert.Equal(new object[] { Text(cp), Text(Newer(cp)), "000000" }, new[] { Cell(4, 0), Cell(5, 0), Cell(5, 1) });
                Assert.Equal(new[] { true, false, false }, new[] { Green(6, 0), Green(10, 0), Green(6, 1) });
                // Ticking a cell that is not green leaves it false. Ticking AP after CP on the
                // same row clears CP, and button23 is enabled once a box is ticked.
                Tick(6, 1);
                Assert.Equal(false, Cell(6, 1));
                Tick(6, 0);
                Assert.True(app.Ui(() => app.Get<Button>("button23").Enabled));
                Tick(10, 0);
                Assert.Equal(new object[] { false, true }, new[] { Cell(6, 0), Cell(10, 0) });
            }
            finally
            {
                lock (app.Amps.Sync)
                    Amp(1).Eeprom[Amplifier.AddrBuild] = was;
            }
        }

        [Fact]
        public void UpdateInstallsTheTickedImageThenNothingIsNewer()
        {
            byte[] build = Newer(Build(0, 0));
            Image("CP", build);
            Find();
            Tick(6, 0);
            app.Click("button23");
            Assert.Equal(build, Build(0, 0));
            Find();
            Assert.Equal(Text(build), Cell(5, 0));
            Assert.False(Green(6, 0));
            // After button5, listBox1 holds a line naming ID 0, the chip and the new build.
            app.Click("button5");
            Assert.Contains("ID=0 CP updated to build " + Text(build), app.Ui(() => app.Get<ListBox>("listBox1").Items.Cast<string>().ToArray()));
        }

        [Fact]
        public void FailedCheckIsReportedAndTheAmplifierStaysInItsBootLoader()
        {
            byte[] build = Build(0, 0);
            Image("CP", Newer(build));
            Find();
            Tick(6, 0);
            // The first byte the boot loader keeps is spoilt as the blocks go.
            Firmware.ProgressDelegate spoil = p => { lock (app.Amps.Sync) Amp(0).Received[0][0] = 0xEE; };
            // The handler spoils the first received byte at each progress report; it is removed in
            // finally so that later updates run normally.
            Firmware.ProgressEvent += spoil;
            try
            {
                app.Click("button23");
                Assert.Contains(app.Messages, m => m.Contains("check of the new CP image failed"));
                Assert.True(Amp(0).BootLoader);
                Assert.Equal(build, Build(0, 0));
            }
            finally
            {
                Firmware.ProgressEvent -= spoil;
                lock (app.Amps.Sync)
                {
                    // The boot-loader flag and its Xmega byte are cleared by hand so that later
                    // tests meet the amplifier running.
                    Amp(0).BootLoader = false;
                    Amp(0).Xmega[Amplifier.XmegaBootLoader] = 0;
                }
            }
        }

        [Fact]
        public void RestoreWritesTheBacFileIntoTheParameterCopies()
        {
            Image("AP", Build(1, 1));
            Find();
            // Ticks column 10 of row 1, amplifier 1's AP, for which the image carries the same
            // build as the amplifier.
            Tick(10, 1);
            string bac = Path.Combine(Application.StartupPath, "UpdateTests.bac");
            byte[] data = Enumerable.Range(0, 300).Select(i => (byte)(i * 7 + 1)).ToArray();
            File.WriteAllBytes(bac, data);
            app.AnswerFile(bac);
            try
            {
                app.Click("button29");
            }
            finally
            {
                app.OnDialog = null;
            }
            lock (app.Amps.Sync)
            {
                // Only amplifier 1's EEPROM, from offset 70 on, receives the file.
                Assert.Equal(data, Amp(1).Eeprom.Skip(70).Take(300));
                Assert.NotEqual(data, Amp(0).Eeprom.Skip(70).Take(300));
            }
        }

        [Fact]
        public void BootLoaderSwitchOnDebugPageThenRestoreCpById()
        {
            app.Connect();
            byte[] build = Newer(Build(1, 0));
            Image("CP", build);
            // textBox8 gives ID 1, and after button30, textBox9 reads True. button24, with ID 1 in
            // textBox28, then installs the CP image and brings amplifier 1 out of its boot loader.
            app.Ui(() => app.Get<TextBox>("textBox8").Text = "1");
            app.Click("button30");
            Assert.Equal("True", app.Ui(() => app.Get<TextBox>("textBox9").Text));
            app.Ui(() => app.Get<TextBox>("textBox28").Text = "1");
            app.Click("button24");
            Assert.False(Amp(1).BootLoader);
            Assert.Equal(build, Build(1, 0));
        }

        [Fact]
        public void RestoreByIdTakesDigitsOnly()
        {
            var letter = new KeyPressEventArgs('a');
            var digit = new KeyPressEventArgs('7');
            app.Raise("textBox28", "OnKeyPress", letter);
            app.Raise("textBox28", "OnKeyPress", digit);
            // Handled set to true means the key was refused: the letter is, the digit is not. An
            // empty ID then gives the Wrong ID. message.
            Assert.Equal(new[] { true, false }, new[] { letter.Handled, digit.Handled });
            app.Ui(() => app.Get<TextBox>("textBox28").Text = "");
            app.Click("button24");
            Assert.Contains("Wrong ID.", app.Messages);
        }
    }
}
