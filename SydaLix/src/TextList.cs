/*
 * Turns an existing TextBox into a picker over a list of strings, usually numbers: the
 * constructors store the lines, and Init hooks the TextBox's mouse, key and wheel events and
 * places a ListBox and a label panel in the TextBox's parent. Every other press on the TextBox
 * shows the ListBox at the entry matching the text, or the nearest number, and releasing on a list
 * entry copies it back. The wheel steps Index by one entry per notch, and the Index setter clamps
 * it and writes Lines[Index] into the TextBox. UpdatedEvent reports the text and Index on Enter,
 * on a list pick, and on wheel or mouse leave depending on ResultOnLeave.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SydaLix
{
    public class TextList : UserControl
    {
        /// <summary>
        /// Creates a blank TextBox that is not placed anywhere or hooked to any events; the other
        /// constructors use the caller's TextBox.
        /// </summary>
        public TextList()
        {
            InitializeComponent();
            Tbox = new TextBox();
            
        }
        /// <summary>
        /// Lines is filled before Init, so Init builds the labels and Index 0 shows the first line.
        /// </summary>
        public TextList(string name, TextBox tbox, string[] lines, bool resultOnLeave)
        {
            ScrollBox.Items.AddRange(lines);
            Lines.AddRange(lines);
            Init(name, tbox, resultOnLeave);
        }
        /// <summary>
        /// Starts with no lines, so Index 0 clamps to -1 and the TextBox is cleared until items are
        /// set.
        /// </summary>
        public TextList(string name, TextBox tbox, bool resultOnLeave)
        {
            Init(name, tbox, resultOnLeave);
        }

        /// <summary>
        /// Receives the TextBox text and the current Index; Index is not resynchronised with typed
        /// text, so the two can disagree.
        /// </summary>
        public delegate void Result(object sender, string text, int index);
        public event Result UpdatedEvent;
        private System.ComponentModel.IContainer components = null;
        public object Tag;
        /// <summary>
        /// When true UpdatedEvent fires on mouse leave; when false it fires after each wheel step.
        /// </summary>
        private bool ResultOnLeave;
        private Color EditColor = Color.Yellow;
        /// <summary>
        /// Item index centred by ShowLabels, taken from FindIndex on each press.
        /// </summary>
        private int LabelIndex;
        private Point LabelLocation;
        private Point IndexLocation = Point.Empty;
        private const string FloatFormat = "F2";
        /// <summary>
        /// True between a press and release on the TextBox; Tbox_MouseMove does nothing otherwise.
        /// </summary>
        private bool MouseDown;
        private List<Label> LabelList = new List<Label>();
        private List<string> Lines = new List<string>();
        private string Name;
        private Point MouseLocation = Point.Empty;
        private int SafeZone = 0;
        private TextBox Tbox;
        private bool UseScrollPanel = false;
        /// <summary>
        /// Toggled on each press of the TextBox, so presses alternately show and hide the ListBox;
        /// HideScroll sets it back to true so the next press shows it.
        /// </summary>
        private bool UseScrollBox = true;
        private Panel ScrollPanel = new Panel();
        private ListBox ScrollBox = new ListBox();
        /// <summary>
        /// Vertical pixels the pointer must move past IndexLocation before Tbox_MouseMove records a
        /// new IndexLocation.
        /// </summary>
        private int Step = 20;
        /// <summary>
        /// tbox must already have a Parent, because both popups are added to it. Lines must be
        /// filled first: UpdateLabelList builds one label per line, and setting Index to 0 writes
        /// the first line into the TextBox, or clears it when there are none.
        /// </summary>
        private void Init(string name, TextBox tbox, bool resultOnLeave)
        {
            Tbox = tbox;
            Tbox.Parent.Controls.Add(ScrollPanel);
            Tbox.Parent.Controls.Add(ScrollBox);

            Name = name;

            ScrollPanel.Top = Tbox.Top - 42;
            ScrollPanel.Width = Tbox.Width;
            ScrollPanel.Height = 100;
            ScrollPanel.BackColor = EditColor;
            ScrollPanel.Visible = false;
            ScrollPanel.BringToFront();


            // The ListBox is 20 pixels wider than the TextBox; its Left is set on each press.
            ScrollBox.Top = Tbox.Top - 42;
            ScrollBox.Width = Tbox.Width + 20;
            ScrollBox.Height = 100;
            ScrollBox.BackColor = EditColor;
            ScrollBox.Visible = false;
            ScrollBox.BringToFront();

            ScrollBox.MouseDown += ScrollBox_MouseDown;
            ScrollBox.MouseMove += ScrollBox_MouseMove;
            ScrollBox.MouseUp += ScrollBox_MouseUp;
            ScrollBox.MouseLeave += ScrollBox_MouseLeave;
            ScrollBox.LostFocus += ScrollBox_LostFocus;

            UpdateLabelList();

            Tbox.MouseDown += Tbox_MouseDown;
            Tbox.MouseUp += Tbox_MouseUp;
            Tbox.MouseMove += Tbox_MouseMove;
            Tbox.KeyUp += Tbox_KeyUp;
            Tbox.MouseWheel += Tbox_MouseWheel;
            Tbox.MouseLeave += Tbox_MouseLeave;

            this.Index = 0;
            this.ResultOnLeave = resultOnLeave;
        }
        private void HideScroll(object sender, EventArgs e)
        {
            ScrollBox.Visible = false;
            UseScrollBox = true;
        }
        /// <summary>
        /// Disposes the old labels before building new ones so repeated item changes do not pile up
        /// controls in ScrollPanel; their Top is set later by ShowLabels.
        /// </summary>
        private void UpdateLabelList()
        {
            foreach (Label item in LabelList)
            {
                item.Dispose();
            }
            LabelList.Clear();
            foreach (string item in Lines)
            {
                Label newL = new Label();
                newL.Text = item;
                newL.Height = 15;
                newL.BackColor = Color.Transparent;
                ScrollPanel.Controls.Add(newL);
                LabelList.Add(newL);
            }
        }
        /// <summary>
        /// The setter replaces Lines, the ListBox items and the labels together but leaves Index
        /// and the TextBox text as they were; IndexToText reapplies Index to the new list.
        /// </summary>
        public string[] ItemsString
        {
            get
            {
                return Lines.ToArray();
            }
            set
            {
                Lines.Clear();
                Lines.AddRange(value);
                ScrollBox.Items.Clear();
                ScrollBox.Items.AddRange(value);
                UpdateLabelList();
            }
        }
        public float[] ItemsFloat
        {
            get
            {
                // Parses with the current culture; an entry that does not parse becomes 0.
                float[] arReturn = new float[Lines.Count];
                for (int i = 0; i < arReturn.Count(); i++)
                {
                    float.TryParse(Lines[i], out arReturn[i]);
                }
                return arReturn;
            }
            // Sets values only when the count matches the current item count, and writes one
            // decimal place; the ListBox items and labels are then rebuilt from the lines.
            set
            {
                if (value.Count() != Lines.Count)
                    return;
                for (int i = 0; i < Lines.Count(); i++)
                {
                    Lines[i] = value[i].ToString("f1");
                }
                ItemsString = Lines.ToArray();
            }
        }

        /// <summary>
        /// Positions are recomputed on each press so the popups follow a moved TextBox. The
        /// ListBox's right edge lines up with the TextBox's left edge: with Left 200 and Width 60
        /// the box spans 120 to 200, starting 42 above the TextBox top.
        /// </summary>
        private void Tbox_MouseDown(object sender, MouseEventArgs e)
        {
            ScrollPanel.Left = Tbox.Left - Tbox.Width - Tbox.Width;
            ScrollPanel.Top = Tbox.Top - 42;
            ScrollBox.Left = Tbox.Left - Tbox.Width - 20;
            ScrollBox.Top = Tbox.Top -42;

            MouseDown = true;
            MouseLocation = e.Location;
            IndexLocation = e.Location;

            if (this.UseScrollPanel)
                ScrollPanel.Visible = true;

            if (this.UseScrollBox)
                ScrollBox.Visible = true;
            else
                ScrollBox.Visible = false;
            // Flipped after use: a press while the list is hidden shows it and the next press
            // hides it.
            UseScrollBox = !UseScrollBox;

            int i = FindIndex();
            LabelIndex = i;
            // LabelLocation still holds the previous press point here and is updated only
            // afterwards.
            ShowLabels(e.Y - LabelLocation.Y);
            LabelLocation = e.Location;

            // SelectedIndex -1 from an empty list leaves nothing selected; Focus lets LostFocus
            // hide the list when focus moves away.
            ScrollBox.AutoScrollOffset = new Point(0, i);
            ScrollBox.SelectedIndex = i;
            ScrollBox.Focus();
        }

        /// <summary>
        /// An exact match wins; otherwise it takes the nearest number, and -1 (nothing selected)
        /// when there are no items.
        /// </summary>
        int FindIndex()
        {
            int i = Lines.IndexOf(Tbox.Text);
            if (i < 0 && Lines.Count > 0)
            {
                i = (int)NearestString(Tbox.Text, Lines.ToArray()).X;
            }
            return i;
        }
        private void Tbox_MouseUp(object sender, MouseEventArgs e)
        {
            MouseDown = false;
            ScrollPanel.Visible = false;
        }
        public float DragStep = 1;
        /// <summary>
        /// Moves the labels with the pointer while pressed. With SafeZone 0 the first return is
        /// taken only when the pointer is at the press height; IndexLocation then moves only after
        /// more than Step (20) pixels of vertical travel since the last recorded point.
        /// </summary>
        private void Tbox_MouseMove(object sender, MouseEventArgs e)
        {
            if (!MouseDown)
                return;

            ShowLabels(e.Y - LabelLocation.Y);

            if (Math.Abs(e.Y - MouseLocation.Y) <= SafeZone)
                return;

            if (Math.Abs(e.Y - IndexLocation.Y) <= Step)
                return;
            IndexLocation = e.Location;
        }
        private void Tbox_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                Updated();
            }
        }
        /// <summary>
        /// First resyncs Index to the item nearest the typed text, then moves one item per 120
        /// units of Delta, the standard notch size: one notch up (Delta 120) goes from index 3 to
        /// 2. The setter clamps, so wheeling past either end stays on the first or last item.
        /// </summary>
        private void Tbox_MouseWheel(object sender, MouseEventArgs e)
        {
            HideScroll(sender, e);
            int i = (int)NearestString(Tbox.Text, Lines.ToArray()).X;
            if (this.Index != i)
            {
                this.Index = i;
            }

            this.Index -= e.Delta / 120;

            if (!ResultOnLeave) Updated();
        }
        private void Tbox_MouseLeave(object sender, EventArgs e)
        {
            if (ResultOnLeave) Updated();
        }
        public int Decimals = 1;
        /// <summary>
        /// Lays labels 20 pixels apart with the LabelIndex label at dY + 45: with LabelIndex 3 and
        /// dY 0, label 3 sits at 45, label 2 at 25 and label 4 at 65. Labels are 15 high, leaving a
        /// 5 pixel gap.
        /// </summary>
        private void ShowLabels(int dY)
        {
            for (int i = 0; i < LabelList.Count(); i++)
            {
                int Y2 = (i * 20) + dY - (LabelIndex * 20) + 45;
                LabelList[i].Top = Y2;
            }
        }
        private int _index = 0;
        private Point ScrollMousePoint;
        private bool ScrollMouseDown = false;
        private void ScrollBox_MouseDown(object sender, MouseEventArgs e)
        {
            ScrollMousePoint = e.Location;
            ScrollMouseDown = true;
        }
        private void ScrollBox_MouseMove(object sender, MouseEventArgs e)
        {
            if (!ScrollMouseDown)
                return;

            int iFix = (ScrollMousePoint.Y - e.Location.Y) / 15;
            if(iFix < 0)
            {
                iFix = 0;
            }
            if(iFix >= ScrollBox.Items.Count)
            {
                iFix = ScrollBox.Items.Count - 1;
            }

        }
        /// <summary>
        /// Index is set from SelectedIndex after the text copy and overwrites the TextBox with
        /// Lines[Index]; if nothing is selected, -1 clamps to 0 and the first item is shown.
        /// UpdatedEvent fires whatever ResultOnLeave is.
        /// </summary>
        private void ScrollBox_MouseUp(object sender, MouseEventArgs e)
        {
            ScrollMouseDown = false;
            Tbox.Text = ScrollBox.Text;
            this.Index = ScrollBox.SelectedIndex;
            ScrollBox.Visible = false;
            Updated();
        }
        private void ScrollBox_MouseLeave(object sender, EventArgs e)
        {
            HideScroll(sender, e);
        }
        private void ScrollBox_LostFocus(object sender, EventArgs e)
        {
            HideScroll(sender, e);
        }
        /// <summary>
        /// Clamps into 0..Count-1 and writes that line into the TextBox: with 5 lines, 7 becomes 4
        /// and -2 becomes 0. With no lines the value ends at -1 and the text is cleared. It does
        /// not raise UpdatedEvent.
        /// </summary>
        public int Index { get { return _index; }
            set
            {
                _index = value;

                if (_index < 0)
                {
                    _index = 0;
                }
                if (_index >= Lines.Count())
                {
                    _index = Lines.Count - 1;
                }

                if (_index >= 0)
                {
                    Tbox.Text = Lines[_index];
                }
                else
                {
                    Tbox.Text = "";
                }
            }
        }
        /// <summary>
        /// Goes through the Index setter, which clamps an index left stale by a shorter list.
        /// </summary>
        public void IndexToText()
        {
            this.Index = _index;
        }
        /// <summary>
        /// Always two decimals, independent of Decimals, and leaves Index unchanged.
        /// </summary>
        public void SetValue(float val)
        {
            Tbox.Text = val.ToString(FloatFormat);
        }
        public void SetValue(string val)
        {
            Tbox.Text = val;
        }
        private void Updated()
        {
            if (UpdatedEvent != null)
            {
                UpdatedEvent(this, Tbox.Text, Index);
            }
        }
        /// <summary>
        /// Reads and writes the attached TextBox, not this control's own text.
        /// </summary>
        public string Text
        {
            get
            {
                return Tbox.Text;
            }
            set
            {
                Tbox.Text = value;
            }
        }
        /// <summary>
        /// The getter gives 0 when the text does not parse; the setter formats with Decimals
        /// places, so 2.345 with Decimals 1 becomes 2.3 in the current culture's notation.
        /// </summary>
        public float ValFloat
        {
            get
            {
                float.TryParse(Text, out float iVal);
                return iVal;
            }
            set
            {
                Text = value.ToString("f" + Decimals);
            }
        }
        public int ValInt
        {
            get
            {
                int.TryParse(Text, out int iVal);
                return iVal;
            }
            set
            {
                Text = value.ToString();
            }
        }
        /// <summary>
        /// Builds the list by repeated addition from begin toward end, including end when reached;
        /// the sign of step is taken from the direction, so its own sign is ignored. begin 0, end
        /// 1, step 0.25, dec 2 gives 0.00, 0.25, 0.50, 0.75, 1.00; begin equal to end gives that
        /// single value. The result replaces ItemsString.
        /// </summary>
        public void CreateItemsFloat(float begin, float end, float step, int dec)
        {
            List<string> ret = new List<string>();
            float iVal = begin;
            if(begin < end)
            {
                step = Math.Abs(step);
                while(iVal <= end)
                {
                    ret.Add(iVal.ToString("f" + dec));
                    iVal += step;
                }
            }
            else
            {
                step = -Math.Abs(step);
                while (iVal >= end)
                {
                    ret.Add(iVal.ToString("f" + dec));
                    iVal += step;
                }
            }
            

            this.ItemsString = ret.ToArray();
        }

        /// <summary>
        /// Returns a PointF whose X is the index: an exact string match gives (index, 0); otherwise
        /// val and every entry are normalised by DigitSpliter, stripped of "+", parsed (0 when
        /// unparsable) and passed to NearestFloat, whose Y is the matched number.
        /// </summary>
        public static System.Drawing.PointF NearestString(string val, string[] arr)
        {
            for (int i = 0; i < arr.Length; i++)
            {
                if (arr[i] == val)
                {
                    return new PointF(i, 0);
                }
            }
            float dValue;
            float[] arrF = new float[arr.Length];
            float.TryParse(DigitSpliter(val).Replace("+", ""), out dValue);
            for (int i = 0; i < arr.Length; i++)
            {
                float.TryParse(DigitSpliter(arr[i]).Replace("+", ""), out arrF[i]);
            }
            return NearestFloat(dValue, arrF);
        }
        public static string DigitSpliter(string str)
        {
            // Formatting 0.5 in the current culture and taking its second character yields the
            // culture's decimal separator; both '.' and ',' are turned into it, so "1.5" and "1,5"
            // parse the same under either culture.
            string c = (0.5f).ToString().Substring(1, 1);
            str = str.Replace(".", c);
            str = str.Replace(",", c);
            str = str.Replace(" ", "");
            str = str.Replace(" ", "");
            return str;
        }
        /// <summary>
        /// An empty array gives (0, 0). Otherwise X is the index of the smallest absolute
        /// difference, the first one on ties, and Y its value: val 2.4 in {1, 2, 3} gives distances
        /// {1.4, 0.4, 0.6}, so (1, 2).
        /// </summary>
        public static PointF NearestFloat(float val, float[] arr)
        {
            PointF ret = PointF.Empty;
            if (arr.Length == 0)
            {
                return ret;
            }
            List<float> newArr = new List<float>();
            newArr.AddRange(arr);
            for (int i = 0; i < newArr.Count; i++)
            {
                newArr[i] = Math.Abs(newArr[i] - val);
            }
            float min = newArr.Min();
            ret.X = newArr.IndexOf(min);
            ret.Y = arr[(int)ret.X];
            return ret;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        }
    }
}
