/*
 * Modal form that either asks the user to pick a line from a list (AskModel) or to type a
 * 12-character hex serial (AskSerial), showing only the controls that mode needs. Ok stays
 * disabled until a line is selected or the serial is complete. The choice is left in ResultIndex
 * and ResultText, and the button pressed comes back as the DialogResult. When the form appears,
 * the Window passed in is used to centre it over that area.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

using System.Windows.Forms;

namespace Cinema
{
    public class Dialog : Form
    {
        private Window parentWindow;
        private Button Ok_button = new Button();
        private Button Cancel_button = new Button();
        private Button ignore_button = new Button();
        private ListBox listBox = new ListBox();
        private Label quest = new Label();
        private TextBox textSerial = new TextBox();
        
        /// <summary>
        /// -1 and an empty string mean nothing has been chosen yet.
        /// </summary>
        public int ResultIndex = -1;
        public string ResultText = "";

        public Dialog()
        {
            this.Shown += dialog_onshown;
            this.MinimumSize = new Size(250, 200);

            // ok
            this.Controls.Add(Ok_button);

            // A button with a DialogResult closes the modal form and sets its result when clicked.
            Ok_button.DialogResult = DialogResult.OK;

            Ok_button.Width = 75;
            Ok_button.Height = 23;
            // Ok sits just left of centre and Cancel just right of it, 5 pixels to each side.
            Ok_button.Left = this.Width / 2 - Ok_button.Width-5;
            Ok_button.Top = this.Height - 80;
            Ok_button.Text = "Ok";
            Ok_button.Anchor = AnchorStyles.Bottom;
            Ok_button.Enabled = false;


            //ignore
            this.Controls.Add(ignore_button);

            ignore_button.DialogResult = DialogResult.Ignore;

            ignore_button.Width = 160;
            ignore_button.Height = 23;
            ignore_button.Left = this.Width / 2 - ignore_button.Width/2;
            ignore_button.Text = "No serial";
            ignore_button.Anchor = AnchorStyles.Bottom;
            ignore_button.Enabled = false;
            // Hidden until AskSerial shows it, so AskModel offers only Ok and Cancel.
            ignore_button.Visible = false;

            // cancel
            this.Controls.Add(Cancel_button);

            Cancel_button.DialogResult = DialogResult.Cancel;

            Cancel_button.Width = 75;
            Cancel_button.Height = 23;
            Cancel_button.Left = this.Width / 2  + 5;
            Cancel_button.Top = this.Height - 80;
            Cancel_button.Text = "Cancel";
            Cancel_button.Anchor = AnchorStyles.Bottom;

            // list box
            this.Controls.Add(listBox);
            listBox.Left = 0;
            listBox.Top = 25;
            listBox.Width = this.Width;
            listBox.Height = this.Height = 15;
            listBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            listBox.SelectedValueChanged += listBox_SelectedValueChanged;

            listBox.Visible = false;

            // Question label
            this.Controls.Add(quest);

            quest.Top = 5;
            quest.Left = 0;
            quest.Width = this.Width;
            quest.Height = 15;
            quest.TextAlign = ContentAlignment.MiddleCenter;
            quest.Anchor = AnchorStyles.Top;
            quest.Visible = false;
            quest.Font= new Font("Microsoft Sans Serif", 10, FontStyle.Regular, GraphicsUnit.Point, 204);

            // serial line
            this.Controls.Add(textSerial);
            textSerial.Top = 30;
            textSerial.Left = 0;
            textSerial.Width = this.Width-16;
            textSerial.Height = 20;
            textSerial.TextAlign = HorizontalAlignment.Center;
            textSerial.KeyPress += testSerial_KeyPress;
            textSerial.KeyUp += testSerial_KeyUp;
            textSerial.Visible = false;
            textSerial.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

        }

        /// <summary>
        /// Selecting a line enables Ok and records its index and text.
        /// </summary>
        private void listBox_SelectedValueChanged(object sender, EventArgs e)
        {
            Ok_button.Enabled = true;
            ResultIndex = listBox.SelectedIndex;
            ResultText = listBox.SelectedItem.ToString();
        }

        /// <summary>
        /// Blocks until the form closes. The list gets 15 pixels per line, e.g. four lines give 60
        /// and a form height of 170; items are appended to any the list already holds.
        /// </summary>
        public DialogResult AskModel(Window window, string question, string[] lines)
        {
            quest.Visible = true;
            listBox.Visible = true;
            parentWindow = window;

            quest.Text = question;
            listBox.Height = lines.Length * 15;
            this.listBox.Items.AddRange(lines);

            this.Height = listBox.Height + 110;

            ShowDialog();

            return this.DialogResult;
        }

        /// <summary>
        /// Blocks until closed; the Ignore button lets the user go on without a serial, placed at
        /// 200 − 115 = 85.
        /// </summary>
        public DialogResult AskSerial(Window window)
        {
            parentWindow = window;

            this.Height = 200;

            ignore_button.Visible = true;
            ignore_button.Enabled = true;
            ignore_button.Top = this.Height - 115;

            quest.Visible = true;
            quest.Text = "Enter serial";
            textSerial.Visible = true;

            ShowDialog();

            return this.DialogResult;
        }

        /// <summary>
        /// Places the form's centre on the centre of the Window given to AskModel or AskSerial, so
        /// one of them must have set parentWindow first.
        /// </summary>
        private void dialog_onshown(object sender, EventArgs e)
        {
            this.Left = parentWindow.Position.X + parentWindow.Size.Width / 2 - this.Width / 2;
            this.Top = parentWindow.Position.Y + parentWindow.Size.Height / 2 - this.Height / 2;
        }

        /// <summary>
        /// Runs after each key release, so Ok is enabled only while the text is exactly 12
        /// characters.
        /// </summary>
        private void testSerial_KeyUp(object sender, KeyEventArgs e)
        {
            if (textSerial.Text.Length == 12)
            {
                Ok_button.Enabled = true;
                ResultIndex = 0;
                ResultText = textSerial.Text;
            }
            else
            {
                Ok_button.Enabled = false;
                ResultIndex = -1;
                ResultText = "";
            }
        }

        /// <summary>
        /// Setting Handled drops the character. Hex digits pass while fewer than 12 characters are
        /// present, and backspace (0x08) always passes. Anything else, such as 'g' or a 13th digit,
        /// is rejected.
        /// </summary>
        private void testSerial_KeyPress(object sender, KeyPressEventArgs e)
        {
            bool ch = true;
            char key = e.KeyChar;
            if ("0123456789abcdefABCDEF".IndexOf(key) >= 0)
                ch = false;

            if (textSerial.Text.Length >= 12)
                ch = true;

            if (key == 0x08)
                ch = false;

            e.Handled = ch;
        }

    }
}
