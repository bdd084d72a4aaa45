/*
 * Holds the position and size of an area; Dialog centres itself on it when shown.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Cinema
{
    public class Window
    {
        public Point Position;
        public Size Size;


        public Window(Point position, Size size)
        {
            Position = position;
            Size = size;
        }

    }
}
