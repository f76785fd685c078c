/*
 * Code-behind for the Help page that only loads its XAML content.
 */
using System.Windows.Controls;

namespace EmailJanitor.Desktop.Views;

public partial class HelpView : UserControl
{
    public HelpView()
    {
        InitializeComponent();
    }
}
