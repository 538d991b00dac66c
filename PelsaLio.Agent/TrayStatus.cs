/*
 * Shows a Windows Forms notification-area icon whose menu items and double-click only raise
 * events. The owner decides what those events do and on which thread. Update keeps the tooltip and
 * the toggle item's text in step with the status and access state the window reports.
 */
using System.Windows.Forms;
using DrawingSystemIcons = System.Drawing.SystemIcons;

namespace PelsaLio.Agent;

public sealed class TrayStatus : IDisposable
{
    public event Action? ShowRequested;
    public event Action? ToggleAccessRequested;
    public event Action? ExitRequested;
    /// <summary>
    /// Starts with a "starting" tooltip until the first Update call.
    /// </summary>
    private readonly NotifyIcon _icon;
    private readonly ToolStripMenuItem _toggleAccessItem;

    public TrayStatus()
    {
        var menu = new ContextMenuStrip();
        var show = new ToolStripMenuItem("Открыть PelsaLio");
        _toggleAccessItem = new ToolStripMenuItem("Приостановить доступ");
        var exit = new ToolStripMenuItem("Завершить работу агента");
        show.Click += (_, _) => ShowRequested?.Invoke();
        _toggleAccessItem.Click += (_, _) => ToggleAccessRequested?.Invoke();
        exit.Click += (_, _) => ExitRequested?.Invoke();
        menu.Items.Add(show);
        menu.Items.Add(_toggleAccessItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(exit);

        _icon = new NotifyIcon
        {
            Icon = DrawingSystemIcons.Shield,
            Text = "PelsaLio Agent — запуск",
            ContextMenuStrip = menu,
            Visible = true
        };
        // Double-clicking the icon raises the same event as the open menu item.
        _icon.DoubleClick += (_, _) => ShowRequested?.Invoke();
    }

    public void Update(string status, bool accessAllowed)
    {
        var text = $"PelsaLio — {status}";
        // Longer text is cut to its first 63 characters. For example, a 70-character text keeps
        // characters 0 to 62.
        _icon.Text = text.Length <= 63 ? text : text[..63];
        _toggleAccessItem.Text = accessAllowed
            ? "Приостановить доступ"
            : "Возобновить доступ";
    }

    public void Dispose()
    {
        // The icon is hidden before disposal so it leaves the notification area immediately.
        _icon.Visible = false;
        _icon.Dispose();
    }
}
