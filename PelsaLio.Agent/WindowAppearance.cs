/*
 * Adjusts appearance according to the system high contrast setting. In high contrast, ApplyTheme
 * replaces the application's named brushes with system colors and ApplyTo does nothing. Otherwise
 * ApplyTheme leaves the resources alone and ApplyTo sets a window attribute through dwmapi. The
 * two checks are opposites, so only one of them acts for a given setting.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace PelsaLio.Agent;

internal static class WindowAppearance
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        IntPtr window,
        int attribute,
        ref int value,
        int valueSize);

    public static void ApplyTheme(ResourceDictionary resources)
    {
        if (!SystemParameters.HighContrast)
            return;

        resources["SurfaceBrush"] = SystemColors.WindowBrush;
        resources["PanelBrush"] = SystemColors.ControlBrush;
        resources["PanelRaisedBrush"] = SystemColors.ControlBrush;
        resources["InputBrush"] = SystemColors.WindowBrush;
        resources["ViewportBrush"] = SystemColors.WindowBrush;
        resources["BorderBrush"] = SystemColors.WindowTextBrush;
        resources["ActionBrush"] = SystemColors.HighlightBrush;
        resources["DangerTextBrush"] = SystemColors.HighlightTextBrush;
        resources["SelectionBrush"] = SystemColors.HighlightBrush;
        resources["TextBrush"] = SystemColors.WindowTextBrush;
        resources["MutedBrush"] = SystemColors.WindowTextBrush;
        // Cyan, red and amber all become the highlight brush, so in high contrast the status lamp
        // no longer shows tone by color, and only the status text does.
        resources["CyanBrush"] = SystemColors.HighlightBrush;
        resources["RedBrush"] = SystemColors.HighlightBrush;
        resources["AmberBrush"] = SystemColors.HighlightBrush;
    }

    public static void ApplyTo(Window window)
    {
        if (SystemParameters.HighContrast)
            return;

        // WindowInteropHelper.Handle is zero until the native window exists, so this must run
        // after the window's handle has been created.
        var handle = new WindowInteropHelper(window).Handle;
        int darkMode = 1;
        DwmSetWindowAttribute(handle, 20, ref darkMode, sizeof(int));
    }
}
