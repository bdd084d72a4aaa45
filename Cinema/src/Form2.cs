/*
 * Edits a UDPnet.Device's network settings. Form2_Shown fills the boxes from udevice, and OK
 * parses them into the New* fields and isNew* flags. Result tells the caller whether OK was
 * accepted.
 */
using System;
using System.Net;
using System.Windows.Forms;

namespace Cinema
{
    /// <summary>
    /// Network settings of a found Ethernet module: IP, mask, gateway and room name. OK marks each
    /// changed value as new on udevice, for UDPnet.SaveDevice.
    /// </summary>
    public partial class Form2 : Form
    {
        /// <summary>
        /// Must be assigned before the form is shown, because Form2_Shown reads it with no null
        /// check.
        /// </summary>
        public UDPnet.Device udevice;
        /// <summary>
        /// Stays Cancel for Cancel, Escape or the title-bar close; only a successful OK sets it to
        /// OK.
        /// </summary>
        public DialogResult Result = DialogResult.Cancel;

        public Form2()
        {
            InitializeComponent();
        }

        private void Form2_Shown(object sender, EventArgs e)
        {
            Result = DialogResult.Cancel;
            textBoxIP.Text = Functions.BytesToIP(udevice.Ip);
            textBoxMask.Text = Functions.BytesToIP(udevice.Mask);
            textBoxGW.Text = Functions.BytesToIP(udevice.GW);
            textBoxRoomName.Text = udevice.RoomName;
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            IPAddress ip, mask, gw;
            // All three must parse. On any failure the dialog stays open and udevice is left
            // unchanged.
            if (!IPAddress.TryParse(textBoxIP.Text, out ip) || !IPAddress.TryParse(textBoxMask.Text, out mask) || !IPAddress.TryParse(textBoxGW.Text, out gw))
            {
                MessageBox.Show("Wrong address.", "Error !");
                return;
            }
            udevice.NewIp = ip.GetAddressBytes();
            // Each New* value is always stored. Its flag is true only when it differs from the
            // current bytes, e.g. an unchanged IP gives isNewIp false.
            udevice.isNewIp = !Functions.EqualBytes(udevice.NewIp, udevice.Ip);
            udevice.NewMask = mask.GetAddressBytes();
            udevice.isNewMask = !Functions.EqualBytes(udevice.NewMask, udevice.Mask);
            udevice.NewGW = gw.GetAddressBytes();
            udevice.isNewGW = !Functions.EqualBytes(udevice.NewGW, udevice.GW);
            udevice.NewRoomName = textBoxRoomName.Text;
            udevice.isNewRoomName = udevice.NewRoomName != udevice.RoomName;
            Result = DialogResult.OK;
            Close();
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
