/*
 * Boots the WPF application and hands control to a controller that runs it.
 */
using System.Windows;

namespace Drarino;

public partial class App : Application
{
    private DrarinoController? _controller;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Closing the last window no longer exits the app.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        _controller = new DrarinoController(this);
        _controller.Start();
    }
}
