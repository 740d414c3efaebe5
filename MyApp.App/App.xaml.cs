using System.Windows;
using MyApp.App.ViewModels;
using Updater;

namespace MyApp.App;

/// <summary>Starts the program (simple mode with <c>--simple</c>): builds the view model, shows the window and signs out on exit when asked.</summary>
public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var vm = Composition.CreateMainViewModel(new WpfPlatformServices(), AppPaths.Create()!);
        vm.Confirm = (title, text) => MessageBox.Show(text, title, MessageBoxButton.YesNo) == MessageBoxResult.Yes;
        vm.SimpleMode = e.Args.Contains("--simple");
        var window = new MainWindow { DataContext = vm };
        bool closingHandled = false;
        window.Closing += async (_, args) =>
        {
            if (closingHandled) return;
            closingHandled = true;
            vm.OnClosing();
            if (!vm.NeedsLogoutOnExit) return;
            args.Cancel = true;
            await vm.LogoutOnExitAsync();
            window.Close();
        };
        window.Show();
        await vm.InitializeAsync();
    }
}
