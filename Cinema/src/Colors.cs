using System.Drawing;

namespace Cinema
{
    /// <summary>
    /// The colours of one scheme (Interface.LightColors, Interface.DarkColors).
    /// </summary>
    public struct Colors
    {
        public Color WindowBack;
        public Color WindowText;
        public Color ButtonBack;
        public Color ButtonText;
        public Color Panel;
        public Color Text;
    }
}
