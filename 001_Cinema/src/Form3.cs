using System;
using System.Windows.Forms;

namespace Cinema
{
    /// <summary>
    /// One amplifier of the group; closing it lets Form1 refill its grids.
    /// </summary>
    public partial class Form3 : Form
    {
        public delegate void FormClosedDelegate();
        public event FormClosedDelegate FormClosedEvent;

        public TCPnet.Device dev;

        public Form3()
        {
            InitializeComponent();
        }

        private void Form3_FormClosed(object sender, FormClosedEventArgs e)
        {
            FormClosedEvent?.Invoke();
        }
    }
}
