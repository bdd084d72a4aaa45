/*
 * A Panel that paints through an off-screen buffer, all within WM_PAINT, to reduce flicker on
 * redraw.
 */
using System.Windows.Forms;

namespace Cinema
{
    public class DoubleBufferPanel : Panel
    {
        public DoubleBufferPanel()
        {
            base.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            base.SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
        }
    }



}
