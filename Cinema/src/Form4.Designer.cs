namespace Cinema
{
    partial class Form4
    {
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button buttonGroup;
        private System.Windows.Forms.Button buttonChannel;
        private System.Windows.Forms.Button buttonReset;

        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.buttonGroup = new System.Windows.Forms.Button();
            this.buttonChannel = new System.Windows.Forms.Button();
            this.buttonReset = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(12, 9);
            this.label1.Size = new System.Drawing.Size(330, 36);
            this.label1.Text = "The EQ or gains of this channel differ from its group. Which ones should the group use?";
            // 
            // buttonGroup
            // 
            this.buttonGroup.Location = new System.Drawing.Point(12, 52);
            this.buttonGroup.Name = "buttonGroup";
            this.buttonGroup.Size = new System.Drawing.Size(105, 25);
            this.buttonGroup.TabIndex = 0;
            this.buttonGroup.Text = "From the group";
            this.buttonGroup.Click += new System.EventHandler(this.buttonGroup_Click);
            // 
            // buttonChannel
            // 
            this.buttonChannel.Location = new System.Drawing.Point(125, 52);
            this.buttonChannel.Name = "buttonChannel";
            this.buttonChannel.Size = new System.Drawing.Size(105, 25);
            this.buttonChannel.TabIndex = 1;
            this.buttonChannel.Text = "From the channel";
            this.buttonChannel.Click += new System.EventHandler(this.buttonChannel_Click);
            // 
            // buttonReset
            // 
            this.buttonReset.Location = new System.Drawing.Point(238, 52);
            this.buttonReset.Name = "buttonReset";
            this.buttonReset.Size = new System.Drawing.Size(105, 25);
            this.buttonReset.TabIndex = 2;
            this.buttonReset.Text = "Reset";
            this.buttonReset.Click += new System.EventHandler(this.buttonReset_Click);
            // 
            // Form4
            // 
            this.ClientSize = new System.Drawing.Size(355, 89);
            this.ControlBox = false;
            this.Controls.Add(this.label1);
            this.Controls.Add(this.buttonGroup);
            this.Controls.Add(this.buttonChannel);
            this.Controls.Add(this.buttonReset);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "Form4";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Copy EQ and gains";
            this.ResumeLayout(false);
        }
    }
}
