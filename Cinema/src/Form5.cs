/*
 * Edits the input gain of every channel in the group of type GroupTypeN, which is set before
 * showing. Shown fetches the channels from ChList and lists one row each. Choosing a row loads its
 * gain into the spin box, and a changed spin value is written to that channel, logged and shown in
 * its row.
 */
using System;
using System.Windows.Forms;

namespace Cinema
{
    /// <summary>
    /// Input gain of each channel of the group GroupTypeN; a changed value is written to its
    /// channel straight away.
    /// </summary>
    public partial class Form5 : Form
    {
        public int GroupTypeN;
        /// <summary>
        /// Starts empty so the handlers have an array before Shown; a row index is an index into
        /// it.
        /// </summary>
        private TCPnet.Device.Channel[] chans = new TCPnet.Device.Channel[0];

        public Form5()
        {
            InitializeComponent();
        }

        private void Form5_Shown(object sender, EventArgs e)
        {
            chans = ChList.GetChannels(ChannelTypes.Type(GroupTypeN));
            Text = "Gain of the channels of " + ChannelTypes.Type(GroupTypeN);
            listBoxChannels.Items.Clear();
            foreach (TCPnet.Device.Channel chan in chans)
                listBoxChannels.Items.Add(ChannelText(chan));
            numericUpDownGain.Enabled = chans.Length > 0;
            if (chans.Length > 0)
                listBoxChannels.SelectedIndex = 0;
        }

        private string ChannelText(TCPnet.Device.Channel chan)
        {
            // The channel Id is zero-based, so Id 1 shows as "channel 2". The gain is shown with
            // one decimal.
            return chan.Device.Alias + " (ID " + chan.Device.Id + ") channel " + (chan.Id + 1) + ": " + chan.InGain.Value.ToString("f1") + " dB";
        }

        private void listBoxChannels_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (listBoxChannels.SelectedIndex < 0) return;
            // Setting Value raises ValueChanged; the equality check there stops this from writing
            // the same gain back.
            numericUpDownGain.Value = (decimal)chans[listBoxChannels.SelectedIndex].InGain.Value;
        }

        private void numericUpDownGain_ValueChanged(object sender, EventArgs e)
        {
            int n = listBoxChannels.SelectedIndex;
            if (n < 0) return;
            TCPnet.Device.Channel chan = chans[n];
            if (chan.InGain.Value == (float)numericUpDownGain.Value) return;
            Log.Add("- user EQ-ChannelGain " + numericUpDownGain.Value);
            chan.InGain.Value = (float)numericUpDownGain.Value;
            listBoxChannels.Items[n] = ChannelText(chan);
        }
    }
}
