/*
 * Shows firmware progress reported from a worker thread, marshalling each change onto the UI
 * thread with BeginInvoke. Showing the form sets Interface.UpdateFormShown, which Firmware.Start
 * waits on before its job runs; closing clears it and resets the percent and boot loader label.
 */
using System;
using System.Windows.Forms;

namespace Cinema
{
    /// <summary>
    /// Progress of a firmware update or restore, shown while Firmware works on its own thread;
    /// it closes itself when the progress reaches 100.
    /// </summary>
    public partial class FWUpdateForm : Form
    {
        private int percent;

        public FWUpdateForm()
        {
            InitializeComponent();
        }

        public void ProgressHandle(int percent)
        {
            this.percent = percent;
            // Before the handle exists the value is only stored; the Shown handler displays it
            // later.
            if (IsHandleCreated)
                BeginInvoke((MethodInvoker)ShowProgress);
        }

        public void ShowBL(bool show)
        {
            if (IsHandleCreated)
                BeginInvoke((MethodInvoker)(() => labelBL.Visible = show));
        }

        private void ShowProgress()
        {
            progressBar1.Value = Math.Max(0, Math.Min(100, percent));
            labelPercent.Text = progressBar1.Value + " %";
            // A value of 100 or more closes the form; 140, for example, shows 100 % and then
            // closes.
            if (percent >= 100 && Visible)
                Close();
        }

        private void FWUpdateForm_Shown(object sender, EventArgs e)
        {
            Interface.UpdateFormShown = true;
            ShowProgress();
        }

        private void FWUpdateForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            Interface.UpdateFormShown = false;
            percent = 0;
            labelBL.Visible = false;
        }
    }
}
