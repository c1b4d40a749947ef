/*
 * Enforces a single running instance of the WPF app. At startup it tries to take a lock. If
 * another instance holds it, a manual launch signals that instance and this one shuts down, while
 * a "--tray" launch exits silently. The instance that wins creates the main window and listens for
 * activation requests. The lock can be released for a relaunch, reacquired later, and is disposed
 * on exit.
 */
using System.Windows;
using Daremote.Client.Services;

namespace Daremote.Client;

public partial class App : Application
{
    private SingleInstanceService? _singleInstance;

    /// <summary>Shared single-instance lock.</summary>
    internal SingleInstanceService? SingleInstance => _singleInstance;

    internal void ReleaseSingleInstance()
    {
        _singleInstance?.ReleaseForRelaunch();
        _singleInstance = null;
    }

    /// <summary>
    /// Re-acquires the single-instance lock once if this instance does not currently hold it.
    /// </summary>
    internal void EnsureSingleInstanceReacquired(Action onActivateRequested)
    {
        // Returns early only when a service exists and reports the lock held. Otherwise any stale
        // service is disposed and one fresh attempt is made.
        if (_singleInstance is { IsAcquired: true })
        {
            return;
        }

        _singleInstance?.Dispose();
        _singleInstance = null;
        var retry = new SingleInstanceService();
        if (retry.TryAcquire())
        {
            retry.StartActivationListener(onActivateRequested);
            _singleInstance = retry;
        }
        else
        {
            retry.Dispose();
        }
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Matching ignores case, so "--TRAY" also counts as an autostart launch.
        var autostart = e.Args.Any(a => string.Equals(a, "--tray", StringComparison.OrdinalIgnoreCase));

        _singleInstance = new SingleInstanceService();
        if (!_singleInstance.TryAcquire())
        {
            // Manually launched duplicate → bring the running instance forward.
            // Autostart duplicates stay silent.
            if (!autostart)
            {
                _singleInstance.TrySignalExistingInstance(1500);
            }

            _singleInstance.Dispose();
            _singleInstance = null;
            Shutdown();
            return;
        }

        var window = new MainWindow();
        MainWindow = window;

        // Activation is queued on the window's dispatcher rather than run directly inside the
        // listener callback.
        _singleInstance.StartActivationListener(() =>
            window.Dispatcher.InvokeAsync(window.ActivateFromExternalLaunch));

        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _singleInstance?.Dispose();
        _singleInstance = null;
        base.OnExit(e);
    }
}
