using System;
using System.Windows.Forms;

namespace Cinema
{
    /// <summary>
    /// Asks where EQ and gains come from when a channel joins a group whose channels differ from
    /// it, and leaves the answer in DrawControll.CopySouce.
    /// </summary>
    public partial class Form4 : Form
    {
        public Form4()
        {
            InitializeComponent();
        }

        private void buttonGroup_Click(object sender, EventArgs e)
        {
            DrawControll.CopySouce = DrawControll.CopySouces.Group;
            Close();
        }

        private void buttonChannel_Click(object sender, EventArgs e)
        {
            DrawControll.CopySouce = DrawControll.CopySouces.Channel;
            Close();
        }

        private void buttonReset_Click(object sender, EventArgs e)
        {
            DrawControll.CopySouce = DrawControll.CopySouces.Reset;
            Close();
        }
    }
}
