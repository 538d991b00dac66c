using System.Windows.Media;
using PelsaLio.Protocol;

namespace PelsaLio.Operator;

/// <summary>
/// One row of MainWindow's device list. The brushes are the frozen system ones in the colours of
/// App.xaml's CyanBrush, so building a row needs no running Application.
/// </summary>
public sealed record DeviceChannelViewModel(string Name, string DeviceId, bool Online)
{
    public string Initial => Name.Trim()[..1].ToUpperInvariant();

    public Brush MarkerBrush => Online ? Brushes.DarkCyan : Brushes.Gray;

    public Brush StatusBrush => MarkerBrush;

    public static DeviceChannelViewModel FromSummary(DeviceSummary summary)
        => new(summary.Name, summary.DeviceId, summary.Online);
}
