/*
 * Helpers for WinForms drawing. ControlBack gives a control, as its background, the part of its
 * parent's background image that lies behind it, so the control looks see-through. DoubleBuffer
 * turns on double buffering for any control.
 */
namespace Cinema
{
    using System.Drawing;
    using System.Reflection;
    using System.Windows.Forms;

    public static class Graph2
    {
        public static void ControlBack(Control control)
        {
            if (control.Parent.BackgroundImage == null)
            {
                return;
            }

            control.BackgroundImage = Graph2.CropImage(
                control.Parent.BackgroundImage,
                control.Location,
                control.Size);
        }

        /// <summary>
        /// Copies the region of the source image that starts at location and has the given size
        /// onto a new bitmap of that size, at 0,0, using pixel units.
        /// </summary>
        public static Image CropImage(Image source, Point location, Size size)
        {
            var bitmap = new Bitmap(size.Width, size.Height);
            Graphics graphics = Graphics.FromImage(bitmap);
            var destRect = new RectangleF(location, size);
            graphics.DrawImage(source, 0f, 0f, destRect, GraphicsUnit.Pixel);
            return bitmap;
        }

        /// <summary>
        /// DoubleBuffered is a protected property of Control, so it is set through reflection; obj
        /// must be a Control.
        /// </summary>
        public static void DoubleBuffer(object obj)
        {
            PropertyInfo property = typeof(Control).GetProperty(
                "DoubleBuffered",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.SetProperty);
            property.SetValue(obj, true, null);
        }
    }
}
