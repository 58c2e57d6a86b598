/*
 * Lets only one instance run: a second launch activates the existing main window and shuts down,
 * while the first shows MainWindow and frees the mutex on exit.
 */
using System.Windows;
using System.Threading;
using MidaBex.Services.StreamDeckBridge;

namespace MidaBex;

public partial class App : System.Windows.Application
{
    private Mutex? _singleInstance;

    private void App_Startup(object sender, StartupEventArgs e)
    {
        if (!StreamDeckSingleInstance.TryAcquire(out _singleInstance))
        {
            StreamDeckSingleInstance.ActivateExistingMainWindow();
            Shutdown();
            return;
        }

        new MainWindow().Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            // Any exception here is swallowed so Dispose and base.OnExit still run.
            _singleInstance?.ReleaseMutex();
        }
        catch
        {
        }

        _singleInstance?.Dispose();
        base.OnExit(e);
    }
}
