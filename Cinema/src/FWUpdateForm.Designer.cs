namespace Cinema
{
    partial class FWUpdateForm
    {
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Label labelPercent;
        private System.Windows.Forms.Label labelBL;

        private void InitializeComponent()
        {
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.labelPercent = new System.Windows.Forms.Label();
            this.labelBL = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(12, 12);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(300, 23);
            this.progressBar1.TabIndex = 0;
            // 
            // labelPercent
            // 
            this.labelPercent.Location = new System.Drawing.Point(12, 42);
            this.labelPercent.Name = "labelPercent";
            this.labelPercent.Size = new System.Drawing.Size(100, 20);
            this.labelPercent.Text = "0 %";
            // 
            // labelBL
            // 
            this.labelBL.Location = new System.Drawing.Point(120, 42);
            this.labelBL.Name = "labelBL";
            this.labelBL.Size = new System.Drawing.Size(192, 20);
            this.labelBL.Text = "Boot loader mode";
            this.labelBL.Visible = false;
            // 
            // FWUpdateForm
            // 
            this.ClientSize = new System.Drawing.Size(324, 72);
            this.ControlBox = false;
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.labelPercent);
            this.Controls.Add(this.labelBL);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "FWUpdateForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Firmware update";
            this.Shown += new System.EventHandler(this.FWUpdateForm_Shown);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.FWUpdateForm_FormClosed);
            this.ResumeLayout(false);
        }
    }
}
