/*
 * Keeps the PasswordBox and the view model's AppPassword in step by hand. When the DataContext
 * changes, it moves the property-change subscription from the old view model to the new one and
 * copies the stored password into the box. After that, user edits flow to the view model through
 * OnAppPasswordChanged, and view-model changes flow back through OnViewModelPropertyChanged.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using EmailJanitor.Desktop.ViewModels;

namespace EmailJanitor.Desktop.Views;

/// <summary>The Connection page. A PasswordBox cannot bind, so the code-behind carries AppPassword both ways.</summary>
public partial class ConnectionView : UserControl
{
    public ConnectionView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is ConnectionViewModel oldViewModel) { oldViewModel.PropertyChanged -= OnViewModelPropertyChanged; }
        if (e.NewValue is ConnectionViewModel newViewModel)
        {
            newViewModel.PropertyChanged += OnViewModelPropertyChanged;
            AppPasswordBox.Password = newViewModel.AppPassword;
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Equal values are skipped so the box is not rewritten, because rewriting it would trigger
        // the box's own change handler, which writes the same value back.
        if (e.PropertyName == nameof(ConnectionViewModel.AppPassword)
            && sender is ConnectionViewModel viewModel
            && AppPasswordBox.Password != viewModel.AppPassword)
        {
            AppPasswordBox.Password = viewModel.AppPassword;
        }
    }

    private void OnAppPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is ConnectionViewModel viewModel) { viewModel.AppPassword = AppPasswordBox.Password; }
    }
}
