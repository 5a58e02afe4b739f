/*
 * Starts the WinUI application; on launch it creates the main window, keeps it in a field and
 * activates it.
 */
using Microsoft.UI.Xaml;

namespace LumiTranslate.App;

public partial class App : Application
{
    private Window? _window;

    public App() => InitializeComponent();

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        _window = new MainWindow();
        _window.Activate();
    }
}
