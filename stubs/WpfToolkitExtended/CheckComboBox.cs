// Stand-in for CheckComboBox of the Extended WPF Toolkit (Xceed.Wpf.Toolkit), which is not
// served here. BackupDataSelector.xaml places one by name and no code touches it, so it is a
// plain combo box mapped to the toolkit's XAML namespace.
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    public class CheckComboBox : ComboBox
    {
    }
}
