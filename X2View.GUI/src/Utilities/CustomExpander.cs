using System.Windows.Controls;

namespace X2View.GUI.Utilities
{
    /// <summary>
    /// The expander of one metadata group in the measurement information.
    /// </summary>
    public class CustomExpander : Expander
    {
    }
}
