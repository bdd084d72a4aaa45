namespace Cinema
{
    partial class Form5
    {
        private System.Windows.Forms.ListBox listBoxChannels;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.NumericUpDown numericUpDownGain;

        private void InitializeComponent()
        {
            this.listBoxChannels = new System.Windows.Forms.ListBox();
            this.label1 = new System.Windows.Forms.Label();
            this.numericUpDownGain = new System.Windows.Forms.NumericUpDown();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownGain)).BeginInit();
            this.SuspendLayout();
            // 
            // listBoxChannels
            // 
            this.listBoxChannels.Location = new System.Drawing.Point(12, 12);
            this.listBoxChannels.Name = "listBoxChannels";
            this.listBoxChannels.Size = new System.Drawing.Size(300, 160);
            this.listBoxChannels.TabIndex = 0;
            this.listBoxChannels.SelectedIndexChanged += new System.EventHandler(this.listBoxChannels_SelectedIndexChanged);
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(12, 184);
            this.label1.Size = new System.Drawing.Size(100, 20);
            this.label1.Text = "Input gain, dB";
            // 
            // numericUpDownGain
            // 
            this.numericUpDownGain.DecimalPlaces = 1;
            this.numericUpDownGain.Increment = new decimal(new int[] { 5, 0, 0, 65536 });
            this.numericUpDownGain.Location = new System.Drawing.Point(120, 182);
            this.numericUpDownGain.Maximum = new decimal(new int[] { 6, 0, 0, 0 });
            this.numericUpDownGain.Minimum = new decimal(new int[] { 80, 0, 0, -2147483648 });
            this.numericUpDownGain.Name = "numericUpDownGain";
            this.numericUpDownGain.Size = new System.Drawing.Size(80, 20);
            this.numericUpDownGain.TabIndex = 1;
            this.numericUpDownGain.ValueChanged += new System.EventHandler(this.numericUpDownGain_ValueChanged);
            // 
            // Form5
            // 
            this.ClientSize = new System.Drawing.Size(324, 216);
            this.Controls.Add(this.listBoxChannels);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.numericUpDownGain);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Form5";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Shown += new System.EventHandler(this.Form5_Shown);
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownGain)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
