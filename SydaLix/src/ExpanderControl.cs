using System.ComponentModel;
using System.Windows.Forms;

namespace SydaLix
{
    /// <summary>
    /// The control that ExpanderControlDesigner designs.
    /// </summary>
    [Designer(typeof(ExpanderControlDesigner))]
    public class ExpanderControl : Panel
    {
    }
}
