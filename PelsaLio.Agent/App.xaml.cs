using System.Windows;

namespace PelsaLio.Agent;

public partial class App : Application
{
    /// <summary>
    /// Per-session name: a second launch by the same user finds the running agent through it.
    /// </summary>
    private const string LaunchSignalName = "PelsaLio.Agent.Show";
    private WindowLaunchSignal? _launchSignal;

    /// <summary>
    /// A second launch only brings the running agent's window forward, so one computer never
    /// holds two connections under the same device. The class handler styles every Window as it
    /// loads, as in the operator.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        if (WindowLaunchSignal.TryShow(LaunchSignalName))
        {
            Shutdown();
            return;
        }

        WindowAppearance.ApplyTheme(Resources);
        EventManager.RegisterClassHandler(
            typeof(Window),
            Window.LoadedEvent,
            new RoutedEventHandler(OnWindowLoaded));
        base.OnStartup(e);

        var window = new MainWindow();
        // The signal fires on a thread-pool thread.
        _launchSignal = new WindowLaunchSignal(LaunchSignalName, () => Dispatcher.InvokeAsync(window.ShowFromTray));
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _launchSignal?.Dispose();
        base.OnExit(e);
    }

    private static void OnWindowLoaded(object sender, RoutedEventArgs e)
        => WindowAppearance.ApplyTo((Window)sender);
}
