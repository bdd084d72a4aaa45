/*
 * Exercises the equalizer page of the running program against FakeAmp amplifiers: band editing,
 * group and channel gain, delay, phase, curve copy, noise runs and a failing read. Group connects,
 * opens the page and selects a group, which fills DrawControll.ChList with the group's channels.
 * Most asserts then loop over that list and read each channel's bytes back from its amplifier. A
 * DSP setting is checked in both the EEPROM copy and the ADAU memory, at addresses that Dsp
 * derives from the channel's parameter number. Playing and Restored turn the amplifiers' mute bits
 * and generator blocks into text for comparison.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using FakeAmp;
using Xunit;

namespace Cinema.Tests
{
    [Collection("App")]
    public class EqualizerPageTests
    {
        private readonly AppHost app;

        public EqualizerPageTests(AppHost app)
        {
            this.app = app;
        }

        /// <summary>Byte address of a DSP parameter's EEPROM copy (n*4+70) or, with adau, of the parameter itself.</summary>
        private static int Dsp(byte[] param, int add, bool adau = false)
        {
            // A parameter number is two big-endian bytes plus add, and each parameter takes four
            // bytes. For {0x00, 0x10} with add 5: n = 21, EEPROM byte 154, ADAU byte 84.
            int n = (param[0] << 8 | param[1]) + add;
            return adau ? n * 4 : n * 4 + 70;
        }

        /// <summary>Opens the page and picks the group of list row n.</summary>
        private void Group(int n)
        {
            // Setting SelectedIndex does not run the list's Click handler, which loads the group,
            // so OnClick is raised afterwards.
            app.Connect();
            app.Click("buttonEQ");
            app.Ui(() => app.Get<ListBox>("listBoxEQchan").SelectedIndex = n);
            app.Raise("listBoxEQchan", "OnClick");
        }

        private void Key(string box, string text)
        {
            // The page takes a typed value when Return comes in KeyUp; setting the text alone is
            // not enough.
            app.Ui(() => app.Get<TextBox>(box).Text = text);
            app.Raise(box, "OnKeyUp", new KeyEventArgs(Keys.Return));
        }

        private static MouseEventArgs M(int x, int y, int delta = 0)
        {
            return new MouseEventArgs(MouseButtons.Left, 1, x, y, delta);
        }

        private void AssertBand(int band)
        {
            // Each band is checked in three places: its four TFGQ bytes at 24 per channel (six
            // bands of four bytes) plus 4 per band, and its five 4-byte coefficient words at
            // parameter offset 5*band in both EEPROM and ADAU memory.
            foreach (EQParam p in DrawControll.ChList)
            {
                Equalizer.Band b = p.Chan.EQ.BandList[band];
                byte[] ab = b.ABBin(TCPnet.Chip.EEPROM_0xA0);
                Assert.Equal(b.TFGQData(), app.Mem(p.Device.Id, a => a.Eeprom, Amplifier.AddrEq + 24 * p.Chan.Id + 4 * band, 4));
                Assert.Equal(ab, app.Mem(p.Device.Id, a => a.Eeprom, Dsp(p.Chan.ADDR_EQ_ADAU, 5 * band), 20));
                Assert.Equal(ab, app.Mem(p.Device.Id, a => a.Adau, Dsp(p.Chan.ADDR_EQ_ADAU, 5 * band, true), 20));
            }
        }

        [Fact]
        public void BandEdit_MarkerButtonAndTypeReachEveryChannelOfTheGroup()
        {
            Group(0);
            app.Raise("panel3", "OnMouseDown", M(20, 40));
            app.Raise("panel3", "OnMouseMove", M(20, 15));     // drag up: band 1 on
            app.Raise("panel3", "OnMouseUp", M(20, 15));
            // A wheel delta of 240 is two notches of 120; the later -120 is one notch.
            app.Raise("textBoxEQ_Type", "OnMouseWheel", M(5, 5, 240));    // up to Peak
            app.Ui(() => app.Get<ComboBox>("comboBox2").SelectedIndex = 1);     // scale +-12
            Assert.Equal(new[] { 1, 12 }, new[] { app.Ui(() => app.Get<ComboBox>("comboBox3").SelectedIndex), Draw.Scale });
            // The marker is grabbed at its centre and moved to the point that Draw maps 1000 Hz
            // and +6 dB to, at the current scale and panel height.
            int h = app.Ui(() => app.Get<Panel>("panelEQ").Height);
            Point c = app.Ui(() => Draw.Marker.Center());
            app.Raise("panelEQ", "OnMouseDown", M(c.X, c.Y));
            app.Raise("panelEQ", "OnMouseMove", M(app.Ui(() => Draw.FreqToX(1000)), Draw.GainToY(6, h, Draw.Scale)));
            app.Raise("panelEQ", "OnMouseUp", M(0, 0));
            app.Raise("textBoxEQ_Type", "OnMouseWheel", M(5, 5, -120));   // down to Low
            app.Ui(() => app.Get<ComboBox>("comboBox3").SelectedIndex = 2);
            Assert.Equal(new[] { "Low", "1000.00", "6.00" }, new[] { "textBoxEQ_Type", "textBoxEQ_F", "textBoxEQ_G" }.Select(t => app.Ui(() => app.Get<TextBox>(t).Text)));
            EQParam first = DrawControll.ChList[0];
            // 130 is Low and on, 136 is 1000 Hz, and 128 + 12 is +6 dB at two steps per dB; on the
            // same coding, 122 is -3 dB in EqualizerTests.
            Assert.Equal(new byte[] { 128 + 2, 136, 128 + 12 }, app.Mem(first.Device.Id, a => a.Eeprom, Amplifier.AddrEq + 24 * first.Chan.Id, 3));
            AssertBand(0);
            // the curve drawn is the one written: a Low shelf, not the Peak the band was
            Assert.Equal(first.Chan.EQ.BandList[0].AFC[0].Y, Draw.DrawEQ.BandList[0].AFC[0].Y, 0.2);
        }

        [Theory]
        [InlineData(-3f, -3f)]
        [InlineData(9f, 6f)]    // channel gain past +6 dB: clamped
        public void GroupGain_WritesGroupAndInputGain(float gg, float want)
        {
            Group(1);
            app.Ui(() => DrawControll.ChList.ForEach(p => p.Chan.InGain.Value = p.Chan.GroupGain.Value));    // channel's own gain 0 dB
            // Each channel gets the group gain as a signed byte at AddrGroupGain (-3 gives 0xFD),
            // with the middle of the three bytes not checked, and as its DSP input gain.
            Key("textBoxEQ_GG", gg.ToString("f1"));
            foreach (EQParam p in DrawControll.ChList)
            {
                byte[] vol = Functions.VolumeTo4Bytes(want);
                Assert.Equal(new[] { (byte)(sbyte)want, (byte)0 }, app.Mem(p.Device.Id, a => a.Eeprom, Amplifier.AddrGroupGain + p.Chan.Id, 3).Where((x, k) => k != 1));
                Assert.Equal(vol, app.Mem(p.Device.Id, a => a.Eeprom, Dsp(p.Chan.ADDR_INPUT_GAIN_ADAU, 0), 4));
                Assert.Equal(vol, app.Mem(p.Device.Id, a => a.Adau, Dsp(p.Chan.ADDR_INPUT_GAIN_ADAU, 0, true), 4));
            }
        }

        [Theory]
        [InlineData(SystemUnits.Metric, "2.5", 349)]
        [InlineData(SystemUnits.Imperial, "10", 426)]
        [InlineData(SystemUnits.Metric, "100", 8184)]   // clamped to 58.5 m
        public void Delay_IsWrittenToEachChannelInTheUnitSet(SystemUnits unit, string text, int samples)
        {
            Group(0);
            // SystemUnit is global, so finally puts it back to Metric even when Key throws;
            // otherwise later tests would read delays in Imperial units.
            AppConfig.Data.SystemUnit = unit;
            try
            {
                Key("textBoxEQ_Delay", text);
            }
            finally
            {
                AppConfig.Data.SystemUnit = SystemUnits.Metric;
            }
            // Samples are stored little-endian, two bytes per channel: 349 = 0x015D is stored
            // 0x5D, 0x01, and 8184 is stored 0xF8, 0x1F.
            foreach (EQParam p in DrawControll.ChList)
                Assert.Equal(new[] { (byte)samples, (byte)(samples >> 8) }, app.Mem(p.Device.Id, a => a.Eeprom, Amplifier.AddrDelay + 2 * p.Chan.Id, 2));
        }

        [Fact]
        public void PhaseInvert_WritesEepromCopyAndDsp()
        {
            Group(1);
            CheckBox cb = app.Get<CheckBox>("checkBoxEQ_Inv");
            // Starting unchecked makes the first click switch inversion on. The first DSP word is
            // 0xFF800000, which is -1.0 in 5.23, then 0x00800000, which is +1.0.
            app.Ui(() => cb.Checked = false);
            foreach (byte on in new byte[] { 0xFF, 0x00 })
            {
                app.Click("checkBoxEQ_Inv");
                app.Raise("checkBoxEQ_Inv", "OnMouseUp", M(5, 5));
                Assert.Equal(on != 0, app.Ui(() => cb.Checked));
                foreach (EQParam p in DrawControll.ChList)
                {
                    Assert.Equal(new byte[] { on, 0x80, 0, 0 }, app.Mem(p.Device.Id, a => a.Eeprom, Dsp(p.Chan.ADDR_PHASE_INV_ADAU, 0), 4));
                    Assert.Equal(new byte[] { on, 0x80, 0, 0 }, app.Mem(p.Device.Id, a => a.Adau, Dsp(p.Chan.ADDR_PHASE_INV_ADAU, 0, true), 4));
                }
            }
        }

        [Fact]
        public void CopyPasteReset_WriteTheCurveToTheOtherGroup()
        {
            Group(0);
            // Band 1 is switched on in group 0 so that the copied curve differs from the reset
            // one.
            app.Raise("panel3", "OnMouseDown", M(20, 40));
            app.Raise("panel3", "OnMouseMove", M(20, 15));
            app.Click("buttonEQcopy");
            // copied holds the bytes that buttonEQcopy left in EQdataF. Paste must write exactly
            // these, and reset must write Equalizer.ZeroData, to every channel of group 1, with
            // band 5's coefficients matching too.
            byte[] copied = Interface.EQdataF.Data;
            Group(1);
            foreach (byte[] want in new[] { copied, Equalizer.ZeroData })
            {
                app.Click(want == copied ? "buttonEQpaste" : "buttonEQreset");
                foreach (EQParam p in DrawControll.ChList)
                    Assert.Equal(want, app.Mem(p.Device.Id, a => a.Eeprom, Amplifier.AddrEq + 24 * p.Chan.Id, 24));
                AssertBand(5);
            }
        }

        [Fact]
        public void BeforeConnecting_PageOpensWithNoGroupAndTakesDelayAndDragQuietly()
        {
            // The module is picked but not connected, so the EQ list is empty. Entering a delay
            // and dragging must not throw, and that is the whole check.
            app.Connect();
            app.Click("buttonNetwork");
            app.Raise("dataGridView1", "OnClick");      // the module picked, not connected
            app.Click("buttonEQ");
            Assert.Equal(0, app.Ui(() => app.Get<ListBox>("listBoxEQchan").Items.Count));
            Key("textBoxEQ_Delay", "2");
            // no active band, as before any group is loaded: the hidden marker's side handle is not grabbed
            app.Ui(() => Draw.ActiveBandNum = -1);
            Rectangle r = app.Ui(() => Draw.Marker.TouchSensorR);
            // Aims at the centre of the right-hand handle; Math.Max keeps y at 1 or more, inside
            // the panel.
            Point p = new Point(r.X + r.Width / 2, Math.Max(1, r.Y + r.Height / 2));
            app.Raise("panelEQ", "OnMouseDown", M(p.X, p.Y));
            app.Raise("panelEQ", "OnMouseMove", M(p.X + 5, p.Y));
            app.Raise("panelEQ", "OnMouseUp", M(p.X + 5, p.Y));
        }

        [Fact]
        public void ChannelGain_Form5WritesTheChosenChannel()
        {
            Group(1);
            Form dlg = null;
            // The channel gain dialog is modal, so the click is posted and OnDialog catches the
            // form. The wait also needs its list to select row 0, the group's first channel.
            app.OnDialog = f => dlg = f;
            app.Form.BeginInvoke((MethodInvoker)(() => app.Click("button13")));
            AppHost.WaitFor(() => dlg != null && app.Ui(() => ((ListBox)dlg.Controls["listBoxChannels"]).SelectedIndex) == 0);
            app.OnDialog = null;
            // Closing the form applies -2.5 dB to InGain and to both memories.
            app.Ui(() => ((NumericUpDown)dlg.Controls["numericUpDownGain"]).Value = -2.5m);
            app.Ui(() => dlg.Close());
            EQParam p = DrawControll.ChList[0];
            Assert.Equal(-2.5f, p.Chan.InGain.Value);
            Assert.Equal(Functions.VolumeTo4Bytes(-2.5f), app.Mem(p.Device.Id, a => a.Adau, Dsp(p.Chan.ADDR_INPUT_GAIN_ADAU, 0, true), 4));
            Assert.Equal(Functions.VolumeTo4Bytes(-2.5f), app.Mem(p.Device.Id, a => a.Eeprom, Dsp(p.Chan.ADDR_INPUT_GAIN_ADAU, 0), 4));
        }

        private static string Names(IEnumerable<TCPnet.Device.Channel> chans)
        {
            return string.Join(" ", chans.Select(c => c.Device.Id + "." + c.Id));
        }

        /// <summary>The unmuted channels in the stand-in, then "noise" when every generator is on.</summary>
        private string Playing()
        {
            var chans = TCPnet.DeviceList.Values.SelectMany(d => d.CL);
            // A channel counts as playing when bit Id of its amplifier's XmegaControl byte is set.
            // " noise" needs every generator block to equal the bytes a noise run writes; " some"
            // means at least one is on otherwise.
            var gens = TCPnet.DeviceList.Keys.Select(id => app.Mem(id, a => a.Eeprom, Amplifier.AddrGenerator, 4)).ToList();
            return Names(chans.Where(c => (app.Mem(c.Device.Id, a => a.Xmega, Amplifier.XmegaControl, 1)[0] >> c.Id & 1) == 1))
                + (gens.All(g => g.SequenceEqual(new byte[] { 0xF3, 0, 0, 9 })) ? " noise" : gens.Any(g => g[3] != 0) ? " some" : "");
        }

        private string Restored()
        {
            // Lists every channel with no suffix: all channels unmuted and no generator on, the
            // state outside any noise run.
            return Names(TCPnet.DeviceList.Values.SelectMany(d => d.CL));
        }

        [Fact]
        public void EqRead_AmplifierThatFallsSilentStopsTheReadWithItsError()
        {
            app.Connect();
            int was = app.Messages.Count;
            // Ignore dismisses each connection error, so ReadDeviceParameters goes on to its end
            // and returns ReadError. finally restores the Id and the Yes answer and clicks the
            // network page again, so later tests meet a working program.
            lock (app.Amps.Sync)
                app.Amps.Amplifiers[1].Id = 0x55;   // the second amplifier no longer answers
            app.Answer = DialogResult.Ignore;       // the user ignores each connection error
            try
            {
                Assert.Equal(ExitStatus.ReadError, app.Ui(() => TCPnet.ReadDeviceParameters(null)));
                lock (app.Messages)
                    Assert.Contains("Error 017. Read AdrEQ device 1", app.Messages.Skip(was));
            }
            finally
            {
                app.Answer = DialogResult.Yes;
                lock (app.Amps.Sync)
                    app.Amps.Amplifiers[1].Id = 1;
                app.Click("buttonNetwork");
            }
        }

        [Fact]
        public void OneGroupNoise_PlaysOnlyTheGroupThenStopRestores()
        {
            Group(1);
            string group = Names(DrawControll.ChList.Select(p => p.Chan));
            app.Click("buttonOneGroupNoise");
            // Only the group's channels play noise, and amplifier 0's volume byte reads 70. A
            // second click restores all channels and clears OneGroupNoise.
            Assert.Equal(group + " noise", Playing());
            Assert.Equal(70, app.Mem(0, a => a.Eeprom, Amplifier.AddrVolume, 1)[0]);
            app.Click("buttonOneGroupNoise");
            Assert.Equal(Restored(), Playing());
            Assert.False(Interface.OneGroupNoise);
        }

        [Fact]
        public void RotatingNoise_StepsGroupsThenChannelsAndStops()
        {
            Group(0);
            // radioButton4 sets 3000 ms and radioButton3 sets 1000 ms; the shorter step keeps the
            // waits below brief.
            app.Click("radioButton4");
            Assert.Equal(3000, app.Get<int>("RotNoiseTime"));
            app.Click("radioButton3");
            Assert.Equal(1000, app.Get<int>("RotNoiseTime"));
            var groups = DrawControll.GroupList();
            // Group mode steps through GroupList in order and channel mode through every channel
            // of DeviceList. Each wait sees one step, and a second click on the same button stops
            // the run and restores the channels.
            app.Click("buttonRNGroups");
            AppHost.WaitFor(() => Playing() == Names(groups[0]) + " noise");
            AppHost.WaitFor(() => Playing() == Names(groups[1]) + " noise");
            app.Click("buttonRNGroups");
            Assert.Equal(Restored(), Playing());
            var chans = TCPnet.DeviceList.Values.SelectMany(d => d.CL).ToList();
            app.Click("buttonRNChan");
            AppHost.WaitFor(() => Playing() == Names(chans.Take(1)) + " noise");
            AppHost.WaitFor(() => Playing() == Names(chans.Skip(1).Take(1)) + " noise");
            app.Click("buttonRNChan");
            Assert.Equal(Restored(), Playing());
        }
    }
}
