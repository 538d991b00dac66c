/*
 * At startup this applies the theme to the application resources. It then registers a class-wide
 * Loaded handler, so each window, including ones opened later, gets WindowAppearance.ApplyTo.
 */
using System.Windows;

namespace PelsaLio.Operator;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        WindowAppearance.ApplyTheme(Resources);
        EventManager.RegisterClassHandler(
            typeof(Window),
            Window.LoadedEvent,
            new RoutedEventHandler(OnWindowLoaded));
        base.OnStartup(e);
    }

    private static void OnWindowLoaded(object sender, RoutedEventArgs e)
        => WindowAppearance.ApplyTo((Window)sender);
}
