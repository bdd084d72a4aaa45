/*
 * Turns a Panel into a vertical slider. It paints a slider image at a pixel offset and maps that
 * offset to an integer value between Min and Max, with Max at the top and Min at the bottom. The
 * mouse handlers sort a press as above, on or below the image. On the image, the press drags it;
 * above or below, the value steps by one toward the cursor on the press and on each move while the
 * button is held. Every positioning path ends in SetPosition, which snaps the offset to whole
 * steps, derives Val from it and repaints.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Cinema
{
    public class VolumeControl
    {
        public Orientation Orientation;
        private Image Slider, SliderDisabled;
        private Panel BasePanel;
        private int Min, Max = 10;
        /// <summary>
        /// Pixels per unit of value: the distance the slider top can travel (panel height less
        /// image height) divided by Max - Min.
        /// </summary>
        private float step = 0;
        private bool MouseHold, MouseOwerSlider, MouseOnSlider, MouseUnderSlider;
        private bool enable = true;
        private int Val = 5;
        /// <summary>
        /// Offset from the slider's top to the point where it was grabbed, so a drag keeps that
        /// point under the cursor.
        /// </summary>
        private int HoldY;
        /// <summary>
        /// Top edge of the slider image in panel pixels; 0 corresponds to Max.
        /// </summary>
        private int SliderPosY;

        public VolumeControl(Panel BasePanel, Image Slider)
        {
            this.BasePanel = BasePanel;
            this.BasePanel.BackColor = Color.Transparent;
            this.BasePanel.MouseDown += SliderPanel_MouseDown;
            this.BasePanel.MouseUp += SliderPanel_MouseUp;
            this.BasePanel.MouseMove += SliderPanel_MouseMove;
            this.BasePanel.Paint += BasePanel_Paint;

            // The panel is made exactly as wide as the image, which is drawn at x = 0.
            this.BasePanel.Width = Slider.Width;
            this.BasePanel.BackColor = Color.Transparent;

            // This uses the Slider parameter, because the field is assigned two lines below. A 110
            // px panel, a 10 px image and the default 0..10 range give a step of 10.
            step = (float)(BasePanel.Height - Slider.Height) / (Max - Min);

            this.Slider = Slider;
            SliderPosY = this.BasePanel.Height / 2;
            Orientation = Orientation.Vertical;

            // DoubleBuffered is protected on Control, so it is set through reflection to stop
            // flicker from the repaint on every move.
            typeof(Control).GetProperty("DoubleBuffered",
              System.Reflection.BindingFlags.SetProperty | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
              .SetValue(BasePanel, true, null);

            // Replaces the centre position set above with the one for the starting Val of 5.
            SetValue(Val);
        }


        public bool Enable
        {
            get { return enable; }
            set
            {
                enable = value;
                Show();
            }
        }
        public int Value
        {
            get { return Val; }
            set
            {
                // Values outside Min..Max are dropped without notice, and setting Value does not
                // raise Scroll.
                if (Min <= value && value <= Max)
                {
                    Val = value;
                    SetValue(Val);
                }
            }
        }
        public int Minimum
        {
            get { return Min; }
            set
            {
                Min = value;
                // Raising Min above Max pushes Max to one past it; the step is then recomputed for
                // the new range.
                if (Min > Max) { Max = Min + 1; }
                if (Val < Min) { Val = Min; }

                step = (float)(BasePanel.Height - Slider.Height) / (Max - Min);
                SetValue(Val);
            }
        }
        public int Maximum
        {
            get { return Max; }
            set
            {
                Max = value;
                if (Max < Min) { Min = Max - 1; }
                if (Val > Max) { Val = Max; }

                step = (float)(BasePanel.Height - Slider.Height) / (Max - Min);
                SetValue(Val);
            }
        }
        public event EventHandler Scroll;
        public event EventHandler MouseDown;
        public event EventHandler MouseUp;

        private void BasePanel_Paint(object sender, PaintEventArgs e)
        {
            Rectangle rect = new Rectangle(0, SliderPosY, Slider.Width, Slider.Height);

            // Without a disabled image a disabled control is painted with the slider image.
            if (SliderDisabled == null) { SliderDisabled = Slider; }
            e.Graphics.DrawImage(enable ? Slider : SliderDisabled, rect);
        }

        private void SliderPanel_MouseMove(object sender, MouseEventArgs e)
        {

            if (MouseHold)
            {
                MouseClick(e.Y);
            }
        }
        private void SliderPanel_MouseUp(object sender, MouseEventArgs e)
        {
            MouseHold = false;
            MouseOwerSlider = false;
            MouseOnSlider = false;
            MouseUnderSlider = false;
            MouseUp?.Invoke(this, e);
        }
        private void SliderPanel_MouseDown(object sender, MouseEventArgs e)
        {
            // A press while one is already held, or any press while disabled, is ignored.
            if (!enable || MouseHold) { return; }
            MouseHold = true;

            HoldY = 0;
            // Sorts the press against the image: above its top, below its bottom edge, or on it.
            // Only the on-image case records the grab offset.
            if (e.Y < SliderPosY) { MouseOwerSlider = true; }
            else
                if (e.Y > SliderPosY + Slider.Height) { MouseUnderSlider = true; }
            else { MouseOnSlider = true; HoldY = e.Y - SliderPosY; }


            MouseClick(e.Y);
            if (MouseDown != null) { MouseDown(this, e); }
        }
        /// <summary>
        /// Runs on the press and on every move while the button is held. For a press above the
        /// image, each call moves up one value until the image top reaches the cursor, and a press
        /// below works the same way downward. Scroll is raised on every call, even when nothing
        /// moved.
        /// </summary>
        private void MouseClick(int pos)
        {
            if (!enable) { return; }

            if (MouseOnSlider) { SetPosition(pos - HoldY); }

            if (MouseOwerSlider && SliderPosY >= pos) { Move(+1); }
            if (MouseUnderSlider && SliderPosY + Slider.Height <= pos) { Move(-1); }

            EventScroll();
        }

        private void SetPosition(int pos)
        {
            SliderPosY = pos;

            // Snaps to the nearest whole step before clamping. With step 10, a drop at 74 gives
            // posIntVal 7, a top of 70 and Val 10 - 7 = 3.
            float posVal = SliderPosY / step;
            int posIntVal = (int)Math.Round(posVal);
            SliderPosY = (int)(posIntVal * step);

            // Clamps the pixel top to the track. Val is clamped on its own below, because
            // posIntVal is taken before this clamp.
            if (SliderPosY < 0) { SliderPosY = 0; }
            if (SliderPosY > BasePanel.Height - Slider.Height) { SliderPosY = BasePanel.Height - Slider.Height; }

            Val = Max - posIntVal;

            if (Val < Min) { Val = Min; }
            if (Val > Max) { Val = Max; }


            Show();
        }

        private void SetValue(int val)
        {
            // Places the top at (Max - val) * step. With step 10 and Max 10, val 3 puts the top at
            // 70, which SetPosition maps back to 3.
            SetPosition(-(int)((val - Max) * step));
        }
        private void Move(int val)
        {
            Val += val;
            if (Val < Min) { Val = Min; }
            if (Val > Max) { Val = Max; }
            SetValue(Val);
        }

        private void Show()
        {
            // Refresh invalidates and repaints at once, so the new position shows before the
            // handler returns.
            BasePanel.Refresh();
        }

        private void EventScroll()
        {
            Scroll?.Invoke(this, new EventArgs());
        }
    }
}
