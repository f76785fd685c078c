/*
 * Code-behind for the License page that only loads its XAML content.
 */
using System.Windows.Controls;

namespace EmailJanitor.Desktop.Views;

public partial class LicenseView : UserControl
{
    public LicenseView()
    {
        InitializeComponent();
    }
}
