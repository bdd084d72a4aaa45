/*
 * Turns a TextBox into a picker over a list of strings: a mouse press on the box toggles a ListBox
 * drop-down placed to its left, the wheel steps through the lines, and releasing the mouse on the
 * drop-down copies the chosen line back. The lines live in Lines and are mirrored into the ListBox
 * items and into labels on a panel, so ItemsString, ItemsFloat and CreateItemsFloat rebuild all
 * three together. The Index setter clamps the position and writes the matching line into the box.
 * Callers learn of a choice through UpdatedEvent, raised on Enter, on drop-down release, and on
 * wheel or mouse leave depending on the result-on-leave flag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;

namespace Cinema
{
    public class TextList
    {
        /// <summary>
        /// Point of the last drag that moved far enough to count as a step; compared against Step
        /// in Tbox_MouseMove.
        /// </summary>
        private Point IndexLocation = Point.Empty;
        public object Tag;
        private Color EditColor = Color.Yellow;
        /// <summary>
        /// When true, results are reported as the pointer leaves the text box instead of on every
        /// wheel notch.
        /// </summary>
        private bool ResultOnLeave;
        private int LabelIndex;
        private System.Drawing.Point LabelLocation;
        private List<Label> LabelList = new List<Label>();
        /// <summary>
        /// The source list of choices; the ScrollBox items and LabelList are rebuilt from it
        /// whenever the items are replaced.
        /// </summary>
        private List<string> Lines = new List<string>();
        private bool MouseDown;
        private Point MouseLocation = Point.Empty;
        private string Name;
        private Panel ScrollPanel = new Panel();
        private ListBox ScrollBox = new ListBox();
        private int SafeZone;
        private int Step = 20;
        private TextBox Tbox;
        /// <summary>
        /// Each press on the text box flips this, so presses alternately show and hide the
        /// drop-down; HideScroll resets it to true so the next press shows it again.
        /// </summary>
        private bool UseScrollBox = true;
        private bool UseScrollPanel;
        public int Decimals = 1;
        private int _index;
        public float DragStep = 1;
        private Point ScrollMousePoint;
        private bool ScrollMouseDown;
        /// <summary>
        /// Handlers receive the TextList, the text box's text and the current Index at the moment
        /// of the report.
        /// </summary>
        public delegate void Result(object sender, string text, int index);
        public event Result UpdatedEvent;

        private const string FloatFormat = "F2";

        public TextList(string name, TextBox tbox, string[] lines, bool resultOnLeave)
        {
            // Items are loaded before Init so the labels it builds and the Index = 0 it sets
            // already see the lines.
            ScrollBox.Items.AddRange(lines);
            Lines.AddRange(lines);
            Init(name, tbox, resultOnLeave);
        }
        public TextList(string name, TextBox tbox, bool resultOnLeave)
        {
            Init(name, tbox, resultOnLeave);
        }

        private void Init(string name, TextBox tbox, bool resultOnLeave)
        {
            Tbox = tbox;
            // The text box must already sit inside a parent control, since the panel and drop-down
            // are added beside it there.
            Tbox.Parent.Controls.Add(ScrollPanel);
            Tbox.Parent.Controls.Add(ScrollBox);

            Name = name;

            ScrollPanel.Top = Tbox.Top - 42;
            ScrollPanel.Width = Tbox.Width;
            ScrollPanel.Height = 100;
            ScrollPanel.BackColor = EditColor;
            ScrollPanel.Visible = false;
            ScrollPanel.BringToFront();

            ScrollBox.Top = Tbox.Top - 42;
            // Twenty pixels wider than the text box, so the positioning in Tbox_MouseDown ends the
            // drop-down exactly at the box's left edge.
            ScrollBox.Width = Tbox.Width + 20;
            ScrollBox.Height = 100;
            ScrollBox.BackColor = EditColor;
            ScrollBox.Visible = false;
            ScrollBox.BringToFront();
            ScrollBox.MouseDown += ScrollBox_MouseDown;
            ScrollBox.MouseMove += ScrollBox_MouseMove;
            ScrollBox.MouseUp += ScrollBox_MouseUp;
            ScrollBox.MouseLeave += ScrollBox_MouseLeave;
            // Losing focus hides the drop-down, which is why Tbox_MouseDown focuses it after
            // showing it.
            ScrollBox.LostFocus += ScrollBox_LostFocus;
            UpdateLabelList();

            Tbox.MouseDown += Tbox_MouseDown;
            Tbox.MouseUp += Tbox_MouseUp;
            Tbox.MouseMove += Tbox_MouseMove;
            Tbox.KeyUp += Tbox_KeyUp;
            Tbox.MouseWheel += Tbox_MouseWheel;
            Tbox.MouseLeave += (a, b) => { if (ResultOnLeave) Updated(); };

            // Shows the first line, or clears the box when there are no lines; no event is raised
            // here.
            Index = 0;
            ResultOnLeave = resultOnLeave;

        }

        private void HideScroll(object sender, EventArgs e)
        {
            ScrollBox.Visible = false;
            UseScrollBox = true;
        }

        private void UpdateLabelList()
        {
            // Old labels are disposed before new ones are made, so repeated item changes don't
            // pile labels onto the panel.
            foreach (Label L in LabelList)
            {
                L.Dispose();
            }
            LabelList.Clear();

            foreach (string line in Lines)
            {
                Label L = new Label();
                L.Text = line;
                L.Height = 15;
                L.BackColor = Color.Transparent;
                ScrollPanel.Controls.Add(L);
                LabelList.Add(L);
            }
        }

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
                float[] retval = new float[Lines.Count];

                for (int i = 0; i < retval.Count(); i++)
                {
                    // Lines that don't parse come back as 0, because TryParse writes 0 on failure;
                    // parsing uses the current culture, as does the formatting in the setter.
                    float.TryParse(Lines[i], out retval[i]);
                }
                return retval;
            }

            set
            {
                // A length mismatch is ignored. Each line is rewritten with one decimal, then the
                // drop-down items and labels are rebuilt from the lines.
                if (value.Count() != Lines.Count)
                    return;

                for (int ii = 0; ii < Lines.Count(); ii++)
                {
                    Lines[ii] = (value[ii].ToString("f1"));
                }
                ItemsString = Lines.ToArray();
            }
        }

        private void Tbox_MouseDown(object sender, MouseEventArgs e)
        {
            // The panel's right edge lands one box-width left of the text box, and the drop-down's
            // right edge meets the box's left edge, e.g. a box at Left 300 with Width 60 puts the
            // drop-down at 220 with width 80.
            ScrollPanel.Left = Tbox.Left - Tbox.Width - Tbox.Width;
            ScrollPanel.Top = Tbox.Top - 42;
            ScrollBox.Left = Tbox.Left - Tbox.Width - 20;
            ScrollBox.Top = Tbox.Top - 42;

            MouseDown = true;
            MouseLocation = e.Location;
            IndexLocation = e.Location;
            if (UseScrollPanel)
            {
                ScrollPanel.Visible = true;
            }
            if (UseScrollBox)
            {
                ScrollBox.Visible = true;
            }
            else
            {
                ScrollBox.Visible = false;
            }
            UseScrollBox = !UseScrollBox;

            // The selected row is the line matching the current text, so the drop-down opens on
            // what the box shows.
            int Idx = FindIndex();
            LabelIndex = Idx;
            // Uses the previous press point, before LabelLocation is updated on the next line.
            ShowLabels(e.Y - LabelLocation.Y);
            LabelLocation = e.Location;
            ScrollBox.AutoScrollOffset = new Point(0, Idx);
            ScrollBox.SelectedIndex = Idx;
            ScrollBox.Focus();
        }

        private int FindIndex()
        {
            int idx = Lines.IndexOf(Tbox.Text);
            // Text that is not an exact line falls back to the nearest line; with no lines it
            // stays -1, which selects nothing.
            if (idx < 0 && Lines.Count > 0)
                idx = (int)SydaLix.TextList.NearestString(Tbox.Text, Lines.ToArray()).X;
            return idx;
        }

        private void Tbox_MouseUp(object sender, MouseEventArgs e)
        {
            MouseDown = false;
            // Only the label panel closes on release; the drop-down stays open until a choice, a
            // mouse leave or a focus loss.
            ScrollPanel.Visible = false;
        }

        private void Tbox_MouseMove(object sender, MouseEventArgs e)
        {
            if (!MouseDown)
                return;

            // Labels follow the pointer vertically while the button is held.
            ShowLabels(e.Y - LabelLocation.Y);
            if (Math.Abs(e.Y - MouseLocation.Y) <= SafeZone)
                return;

            // IndexLocation moves only after the pointer leaves the SafeZone band around the press
            // and travels more than Step pixels, e.g. a press at Y 50 and a move to Y 75: 25
            // exceeds 20, so IndexLocation becomes that point.
            if (Math.Abs(e.Y - IndexLocation.Y) <= Step)
                return;
            IndexLocation = e.Location;
        }

        private void Tbox_KeyUp(object sender, KeyEventArgs e)
        {
            // Every key release is logged; only Enter reports a result.
            Log.Add($"TextList:KeyUp e.KeyCode={e.KeyCode}");
            if (e.KeyCode == Keys.Enter)
                Updated();
        }

        private void Tbox_MouseWheel(object sender, MouseEventArgs e)
        {
            HideScroll(sender, e);
            // Resyncs Index with whatever the user typed before stepping, so the wheel moves from
            // the nearest line rather than a stale position.
            int idx = (int)SydaLix.TextList.NearestString(Tbox.Text, Lines.ToArray()).X;
            if (Index != idx)
            {
                Index = idx;
            }

            // One wheel notch is a Delta of 120, and scrolling up (positive) moves to the previous
            // line; e.g. a Delta of -240 advances two lines, and the setter clamps at the ends.
            Index -= e.Delta / 120;

            if (!ResultOnLeave)
                Updated();
        }

        private void ShowLabels(int dY)
        {
            for (int ii = 0; ii < LabelList.Count(); ii++)
            {
                // Rows are 20 pixels apart, with the label at LabelIndex placed at 45 plus the
                // drag offset; e.g. LabelIndex 3 and dY 0 put label 3 at 45 and label 0 at -15.
                int pos = (ii * 20) + dY - (LabelIndex * 20) + 45;
                LabelList[ii].Top = pos;
            }
        }

        private void ScrollBox_MouseDown(object sender, MouseEventArgs e)
        {
            ScrollMousePoint = e.Location;
            ScrollMouseDown = true;
        }

        private void ScrollBox_MouseMove(object sender, MouseEventArgs e)
        {
            if (!ScrollMouseDown)
                return;

            int pos = (ScrollMousePoint.Y - e.Location.Y) / 15;
            if (pos < 0)
                pos = 0;
            if (pos >= ScrollBox.Items.Count)
                pos = ScrollBox.Items.Count - 1;
        }

        private void ScrollBox_MouseUp(object sender, MouseEventArgs e)
        {
            ScrollMouseDown = false;
            // The Index setter on the next line rewrites the text from Lines at the clamped
            // selection, so a SelectedIndex of -1 with lines present ends on the first line.
            Tbox.Text = ScrollBox.Text;
            Index = ScrollBox.SelectedIndex;
            ScrollBox.Visible = false;
            Updated();
        }

        private void ScrollBox_MouseLeave(object sender, EventArgs e)
        {
            HideScroll(sender, e);
        }

        private void ScrollBox_LostFocus(object sender, EventArgs e) => HideScroll(sender, e);

        public int Index
        {
            get { return _index; }
            set
            {
                _index = value;
                if (_index < 0) _index = 0;
                if (_index >= Lines.Count()) _index = Lines.Count - 1;
                Tbox.Text = _index >= 0 ? Lines[_index] : "";
            }
        }

        // Through the Index setter, which clamps an index left stale by a shorter list.
        public void IndexToText() => Index = _index;

        /// <summary>
        /// Always two decimals here, independent of the Decimals used by ValFloat.
        /// </summary>
        public void SetValue(float val) => Tbox.Text = val.ToString(FloatFormat);
        public void SetValue(string val) => Tbox.Text = val;

        /// <summary>
        /// Index is the last value set through the setter, so after free typing the reported Index
        /// still refers to the last chosen line, not the typed text.
        /// </summary>
        private void Updated() => UpdatedEvent?.Invoke(this, Tbox.Text, Index);

        public string Text { get => Tbox.Text; set => Tbox.Text=value; }

        public float ValFloat { get { 
                // Unparsable text yields 0.
                float.TryParse(Text, out float val);
                return val; } 
            // Formats with Decimals places, e.g. 2.36 with Decimals 1 gives 2.4.
            set => Text = value.ToString($"f{Decimals}"); 
        }

        public int ValInt
        {
            get
            {
                int.TryParse(Text, out int val);
                return val;
            }
            set => Text = value.ToString();
        }

        public void CreateItemsFloat(float begin, float end, float step, int dec)
        {
            List<string> list = new List<string>();
            float val = begin;
            // The sign of step is forced to match the direction, so begin 1, end 2, step 0.5, dec
            // 1 gives 1.0, 1.5, 2.0, while begin 2, end 1 gives 2.0, 1.5, 1.0; equal bounds take
            // the descending branch and yield one item.
            if (begin < end)
            {
                step = Math.Abs(step);
                for (; val <= end; val += step)
                {
                    list.Add(val.ToString("f" + dec));
               }
            }
            else
            {
                step = -Math.Abs(step);
                for (; val >= end; val += step)
                {
                    list.Add(val.ToString($"f{dec}"));
                }
            }
            // Replaces the lines, drop-down items and labels together; Index and the text box are
            // not touched.
            ItemsString = list.ToArray();
        }
    }
}
