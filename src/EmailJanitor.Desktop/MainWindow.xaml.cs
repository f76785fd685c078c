/*
 * Main window whose content and bindings come from its XAML.
 */
using System.Windows;

namespace EmailJanitor.Desktop;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
