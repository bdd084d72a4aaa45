using System;
using System.Drawing;

namespace Cinema
{
    /// <summary>
    /// Point and rectangle arithmetic of the drawings.
    /// </summary>
    public static class Geometry
    {
        public static Point PointSum(Point a, Point b)
        {
            return new Point(a.X + b.X, a.Y + b.Y);
        }

        public static Point PointSum(Point a, int d)
        {
            return new Point(a.X + d, a.Y + d);
        }

        public static Point PointDif(Point a, Point b)
        {
            return new Point(a.X - b.X, a.Y - b.Y);
        }

        public static Point PointDif(Point a, int d)
        {
            return new Point(a.X - d, a.Y - d);
        }

        public static bool PointInRect(Point p, Rectangle rect)
        {
            return rect.Contains(p);
        }

        /// <summary>
        /// True when item and selection overlap.
        /// </summary>
        public static bool AnyInRect(Rectangle item, Rectangle selection)
        {
            return item.IntersectsWith(selection);
        }

        public static Point Center(Point a, Point b)
        {
            return new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2);
        }

        public static double Distance(Point a, Point b)
        {
            return Distance(a.X, a.Y, b.X, b.Y);
        }

        public static float Distance(float x1, float y1, float x2, float y2)
        {
            return (float)Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
        }

        /// <summary>
        /// The rectangle to draw with a pen of this width so that the frame lies inside (inner)
        /// or outside the given one.
        /// </summary>
        public static Rectangle RectangleFrame(Rectangle rect, bool inner, int width)
        {
            int d = inner ? -width / 2 : width / 2;
            rect.Inflate(d, d);
            return rect;
        }

        public static Rectangle RectangleFrame(Point location, Size size, bool inner, int width)
        {
            return RectangleFrame(new Rectangle(location, size), inner, width);
        }
    }
}
