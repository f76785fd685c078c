/*
 * Code-behind for the Basic Clean page that only loads its XAML content.
 */
using System.Windows.Controls;

namespace EmailJanitor.Desktop.Views;

public partial class BasicCleanView : UserControl
{
    public BasicCleanView()
    {
        InitializeComponent();
    }
}
