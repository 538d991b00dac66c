/*
 * Shows one device's audit entries in a dialog. Each AuditEntry becomes a display record with a
 * local-time timestamp, a Russian label for known action codes, and a dash when the remote address
 * is missing.
 */
using System.Windows;
using PelsaLio.Protocol;

namespace PelsaLio.Operator;

public partial class AuditWindow : Window
{
    public AuditWindow(string deviceName, IReadOnlyList<AuditEntry> entries)
    {
        InitializeComponent();
        DeviceText.Text = $"{deviceName} · последние {entries.Count} событий";
        EntriesList.ItemsSource = entries.Select(AuditEntryViewModel.FromEntry).ToArray();
    }

    private void CloseButton_OnClick(object sender, RoutedEventArgs e) => Close();
}

public sealed record AuditEntryViewModel(
    string LocalTimestamp,
    string ActionLabel,
    string RemoteAddress)
{
    /// <summary>
    /// The timestamp is converted from its own offset to the machine's local time zone. An action
    /// code that is not listed falls through and is shown raw, so codes not known here are still
    /// displayed.
    /// </summary>
    public static AuditEntryViewModel FromEntry(AuditEntry entry)
        => new(
            entry.Timestamp.LocalDateTime.ToString("dd.MM.yyyy HH:mm:ss"),
            entry.Action switch
            {
                "device.enrolled" => "Компьютер зарегистрирован",
                "device.revoked" => "Доступ отозван",
                "agent.connected" => "Агент подключён",
                "agent.disconnected" => "Агент отключён",
                "session.ticket-issued" => "Выдан одноразовый билет",
                "session.connected" => "Сеанс начат",
                "session.disconnected" => "Сеанс завершён",
                "installer.launch-requested" => "Запрошен запуск установщика",
                _ => entry.Action,
            },
            entry.RemoteAddress ?? "—");
}
