/*
 * Builds a level meter inside a Panel from nested child panels. A 1-pixel gray border surrounds a
 * colored fill panel, with yellow and red zone panels at its far end and a cover panel in front of
 * them all. The cover hides everything beyond the current percentage, so raising Value shrinks it
 * and reveals the fill, then the warn zone and then the over zone. Zone and cover sizes are
 * recomputed from the fractions in warnK and owerK whenever a percent, the orientation or the
 * value changes. CopyTo replays one meter's settings onto another through these setters.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Cinema
{
    public class VolumeIndicator
    {
        private Panel BasePanel;
        private Panel WarnPanel = new Panel();
        private Panel OverPanel = new Panel();
        private Panel ColorPanel = new Panel();
        /// <summary>
        /// Brought to front last, so it covers the zones and the fill beyond the current value;
        /// BackColor sets its color.
        /// </summary>
        private Panel ActivePanel = new Panel(); 

        public Color BackColor { set { ActivePanel.BackColor = value; } }
        public Color ForeColor { set { ColorPanel.BackColor = value; } }
        public Color WarnColor { set { WarnPanel.BackColor = value; } }
        public Color OverColor { set { OverPanel.BackColor = value; } }
        /// <summary>
        /// A percent is the level where a zone begins, and the setter stores the fraction above it.
        /// WarnPercent 70 gives warnK 0.3 and a zone 30% of the fill's height.
        /// </summary>
        public int WarnPercent
        {
            get { return -(int)((warnK - 1) *100); }
            set
            {
                warnK = (double)(-value) / 100 + 1;
                if (_vertical)
                    WarnPanel.Size = new Size(ColorPanel.Size.Width, (int)(ColorPanel.Size.Height * warnK));
                else
                    WarnPanel.Size = new Size((int)(ColorPanel.Size.Width * warnK), ColorPanel.Size.Height);
            }
        }
        public int OverPercent  
        {
            get { return -(int)((owerK - 1) * 100); }
            set
            {
                owerK = (double)(-value )/ 100 + 1;
                if (_vertical) 
                    OverPanel.Size = new Size(ColorPanel.Size.Width, (int)(BasePanel.Size.Height * owerK));
                else 
                    OverPanel.Size = new Size((int)(ColorPanel.Size.Width * owerK), BasePanel.Size.Height);
            }
        }
        /// <summary>
        /// These defaults put the warn zone at 70% and the over zone at 90%.
        /// </summary>
        private double warnK = 0.3, owerK = 0.1;
        private bool _vertical = true;

        public VolumeIndicator(Panel basePanel)
        {
            BasePanel = basePanel;
            BasePanel.BackColor = Color.Gray;

            // Runs before ColorPanel is sized, so the cover is first sized against the default
            // panel size and then resized at the end of the constructor.
            Value = 50;

            ColorPanel.Parent = BasePanel;
            ColorPanel.Left = 1;
            ColorPanel.Top = 1;
            // Inset by one pixel on each side, so the gray base shows as a border.
            ColorPanel.Size = new Size(BasePanel.Size.Width - 2, BasePanel.Size.Height - 2);
            ColorPanel.BackColor = Color.LimeGreen;
            ColorPanel.TabIndex = 2;
            ColorPanel.BringToFront();

            // The zones are children of ColorPanel, so their positions are relative to it. Each
            // later BringToFront puts a panel above the ones before it.
            WarnPanel.Parent = ColorPanel;
            WarnPanel.Left = 0;
            WarnPanel.Top = 0;
            WarnPanel.Size = new Size(ColorPanel.Size.Width, (int)(ColorPanel.Size.Height * warnK));
            WarnPanel.BackColor = Color.Yellow;
            WarnPanel.TabIndex = 3;
            WarnPanel.BringToFront();

            OverPanel.Parent = ColorPanel;
            OverPanel.Left = 0;
            OverPanel.Top = 0;
            OverPanel.Size = new Size(ColorPanel.Size.Width, (int)(BasePanel.Size.Height * owerK));
            OverPanel.BackColor = Color.Red;
            OverPanel.TabIndex = 4;
            OverPanel.BringToFront();

            ActivePanel.Parent = ColorPanel;
            ActivePanel.Left = 0;
            ActivePanel.Top = 0;
            // Val is 50 here, so this is half of ColorPanel's height, the same height the Value
            // setter gives for 50.
            ActivePanel.Size = new Size(ColorPanel.Size.Width, ColorPanel.Size.Height * val / 100);
            ActivePanel.BackColor = Color.WhiteSmoke;
            ActivePanel.TabIndex = 5;
            ActivePanel.BringToFront();
        }

        public bool Vertical
        {
            get { return _vertical; }
            set
            {
                _vertical = value;
                // Recomputes every size for the new axis. In horizontal mode each panel's Left is
                // set to ColorPanel's Left plus its width minus the panel's own width, so the
                // zones and the cover sit toward the right end.
                if (_vertical)
                {
                    WarnPanel.Size = new Size(ColorPanel.Size.Width, (int)(ColorPanel.Size.Height * warnK));
                    OverPanel.Size = new Size(ColorPanel.Size.Width, (int)(BasePanel.Size.Height * owerK));
                    ActivePanel.Size = new Size(ColorPanel.Size.Width, ColorPanel.Size.Height - ColorPanel.Size.Height * val / 100);
                }
                else
                {
                    WarnPanel.Size = new Size((int)(ColorPanel.Size.Width * warnK), ColorPanel.Size.Height);
                    WarnPanel.Left = ColorPanel.Left + ColorPanel.Size.Width - WarnPanel.Width;
                    OverPanel.Size = new Size((int)(ColorPanel.Size.Width * owerK), BasePanel.Size.Height);
                    OverPanel.Left = ColorPanel.Left + ColorPanel.Size.Width - OverPanel.Width;
                    ActivePanel.Size = new Size(ColorPanel.Size.Width - ColorPanel.Size.Width * val / 100, ColorPanel.Size.Height);
                    ActivePanel.Left = ColorPanel.Left + ColorPanel.Width - ActivePanel.Width;
                }
            }
        }
        private int val = 0;

        public int Value
        {
            get { return val; }
            set
            {
                val = value;
                if (_vertical)
                {
                    // The cover is whatever lies above the level, computed with integer math. A
                    // ColorPanel height of 98 and a val of 40 give 98 - 3920 / 100 = 98 - 39 = 59
                    // pixels. Val is not clamped, so 0 covers the whole fill and 100 leaves no
                    // cover.
                    ActivePanel.Size = new Size(ColorPanel.Size.Width, ColorPanel.Size.Height - ColorPanel.Size.Height * val / 100);
                }
                else
                {
                    ActivePanel.Size = new Size(ColorPanel.Size.Width - ColorPanel.Size.Width * val / 100, ColorPanel.Size.Height);
                    ActivePanel.Left = ColorPanel.Left + ColorPanel.Width - ActivePanel.Width;
                }
            }
        }

        public void SetValue(int val)
        {
            // Method form of the Value setter, with the same sizing.
            Value = val;
        }

        /// <summary>
        /// The percents are copied before Vertical, so its setter sizes and places the zones with
        /// the new fractions. Value comes last and sizes the cover for the chosen axis.
        /// </summary>
        public void CopyTo(VolumeIndicator target)
        {
            target.ForeColor = ColorPanel.BackColor;
            target.OverColor = OverPanel.BackColor;
            target.WarnColor = WarnPanel.BackColor;
            target.OverPercent = OverPercent;
            target.WarnPercent = WarnPercent;
            target.Vertical = Vertical;
            target.Value = val;
        }
    }
}
