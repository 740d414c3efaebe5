using System.Windows;
using System.Windows.Controls;
using MyApp.App.ViewModels;

namespace MyApp.App;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();

    /// <summary>A password box can't be bound, so its text is handed to the view model here.</summary>
    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm) vm.Password = ((PasswordBox)sender).Password;
    }
}
