// Stand-in for Fluent.Ribbon (not served by any registry): only the members CydeTro calls.
namespace Fluent
{
    /// <summary>Fluent's ribbon combo box, here the plain WPF ComboBox (same default style).</summary>
    public class ComboBox : System.Windows.Controls.ComboBox { }
}
