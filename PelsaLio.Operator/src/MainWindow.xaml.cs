/*
 * Main operator screen. Each action reads the relay address and the admin token from the input
 * boxes and builds a new AdminApi, so edits take effect on the next click. Refresh clears the
 * selection and the list before it asks for devices. Selecting a device fills the detail panel and
 * enables the buttons. Connect, audit and revoke each act on the selected device and, in finally,
 * set their button state from whatever is selected at that moment. Errors from the API are shown
 * through SetError instead of being thrown.
 */
using System.Windows;
using System.Windows.Media;
using PelsaLio.Protocol;

namespace PelsaLio.Operator;

public partial class MainWindow : Window
{
    /// <summary>
    /// The refresh replaces the whole array each time, and the current array is bound to
    /// DeviceList.
    /// </summary>
    private IReadOnlyList<DeviceChannelViewModel> _devices = [];

    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Event handlers must be async void. RefreshDevicesAsync catches the exceptions from the API
    /// call itself.
    /// </summary>
    private async void RefreshButton_OnClick(object sender, RoutedEventArgs e) => await RefreshDevicesAsync();

    private async Task RefreshDevicesAsync()
    {
        SetError(null);
        // Selection, list and buttons are reset before the request, so a stale device cannot be
        // acted on while the list reloads. If the request fails, the list stays empty.
        DeviceList.SelectedItem = null;
        _devices = [];
        DeviceList.ItemsSource = _devices;
        DeviceCountText.Text = "0";
        ConnectButton.IsEnabled = false;
        AuditButton.IsEnabled = false;
        RevokeButton.IsEnabled = false;
        EmptyState.Visibility = Visibility.Visible;
        SelectedState.Visibility = Visibility.Collapsed;
        EmptyStateTitle.Text = "Обновляем список…";
        EmptyStateBody.Text = "Проверяем сервер и состояние зарегистрированных компьютеров.";
        RefreshButton.IsEnabled = false;
        RefreshButton.Content = "Обновление…";
        try
        {
            // The AdminApi constructor throws on a bad address or a blank token. That exception is
            // caught below like a network failure and marks the server check as failed.
            var api = new AdminApi(RelayUrlBox.Text.Trim(), AdminTokenBox.Password);
            var summaries = await api.GetDevicesAsync(CancellationToken.None);
            _devices = summaries.Select(DeviceChannelViewModel.FromSummary).ToArray();
            DeviceList.ItemsSource = _devices;
            DeviceCountText.Text = _devices.Count.ToString();
            VerifiedServerLamp.Fill = (Brush)FindResource("CyanBrush");
            VerifiedServerText.Text = "HTTPS-сервер проверен";
            LastRefreshText.Text = $"Обновлено {DateTime.Now:HH:mm:ss} · обновите список перед новым сеансом";
            // The empty-state panel stays visible after success, because the selection was
            // cleared; only its text changes, to guide the next step.
            if (_devices.Count == 0)
            {
                EmptyStateTitle.Text = "Компьютеры не зарегистрированы";
                EmptyStateBody.Text = "Установите и зарегистрируйте PelsaLio Agent, затем обновите список.";
            }
            else
            {
                EmptyStateTitle.Text = "Выберите компьютер";
                EmptyStateBody.Text = "Онлайн-компьютеры отмечены бирюзовым индикатором.";
            }
        }
        catch (Exception exception)
        {
            SetError(exception.Message);
            VerifiedServerLamp.Fill = (Brush)FindResource("RedBrush");
            VerifiedServerText.Text = "Проверка не пройдена";
            EmptyStateTitle.Text = "Не удалось получить список";
            EmptyStateBody.Text = "Проверьте адрес сервера, токен и подключение к интернету, затем повторите.";
        }
        finally
        {
            // Runs even on failure, so the user can retry.
            RefreshButton.IsEnabled = true;
            RefreshButton.Content = "Обновить список";
        }
    }

    private void DeviceList_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // A null selection, as set during refresh, returns early and leaves the panel as refresh
        // left it.
        if (DeviceList.SelectedItem is not DeviceChannelViewModel device) return;
        EmptyState.Visibility = Visibility.Collapsed;
        SelectedState.Visibility = Visibility.Visible;
        SelectedNameText.Text = device.Name;
        SelectedIdText.Text = device.DeviceId;
        SelectedInitialText.Text = device.Initial;
        SelectedMarker.Background = device.MarkerBrush;
        SelectedStatusText.Text = device.Online ? "В сети — готов к подключению" : "Компьютер сейчас не в сети";
        SelectedStatusText.Foreground = device.StatusBrush;
        // Connect is enabled only for online devices. The click handler repeats this check.
        ConnectButton.IsEnabled = device.Online;
        AuditButton.IsEnabled = true;
        RevokeButton.IsEnabled = true;
    }

    private async void ConnectButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (DeviceList.SelectedItem is not DeviceChannelViewModel device || !device.Online) return;
        SetError(null);
        ConnectButton.IsEnabled = false;
        ConnectButton.Content = "Создание сеанса…";
        try
        {
            var api = new AdminApi(RelayUrlBox.Text.Trim(), AdminTokenBox.Password);
            var ticket = await api.CreateTicketAsync(device.DeviceId, CancellationToken.None);
            // The session window gets the relay address and the one-time ticket, but not the admin
            // token. Show is used instead of ShowDialog, so the main window stays usable.
            var session = new RemoteSessionWindow(RelayUrlBox.Text.Trim(), ticket.Ticket, device.Name, device.DeviceId)
            {
                Owner = this,
            };
            session.Show();
        }
        catch (Exception exception)
        {
            SetError(exception.Message);
        }
        finally
        {
            // The selection may have changed during the await, so the button follows the item that
            // is selected now.
            ConnectButton.IsEnabled = DeviceList.SelectedItem is DeviceChannelViewModel { Online: true };
            ConnectButton.Content = "Начать удалённое управление";
        }
    }

    private async void AuditButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (DeviceList.SelectedItem is not DeviceChannelViewModel device) return;
        SetError(null);
        AuditButton.IsEnabled = false;
        try
        {
            var api = new AdminApi(RelayUrlBox.Text.Trim(), AdminTokenBox.Password);
            var entries = await api.GetAuditAsync(device.DeviceId, CancellationToken.None);
            // ShowDialog blocks here until the audit window closes, so AuditButton stays disabled
            // until then.
            new AuditWindow(device.Name, entries) { Owner = this }.ShowDialog();
        }
        catch (Exception exception)
        {
            SetError(exception.Message);
        }
        finally
        {
            AuditButton.IsEnabled = DeviceList.SelectedItem is DeviceChannelViewModel;
        }
    }

    private async void RevokeButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (DeviceList.SelectedItem is not DeviceChannelViewModel device) return;
        // The default answer is No, so pressing Enter does not revoke.
        var result = MessageBox.Show($"Отозвать постоянный доступ для «{device.Name}»? Агент будет отключён, а его текущий ключ перестанет работать.", "Отзыв доступа", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (result != MessageBoxResult.Yes) return;
        RevokeButton.IsEnabled = false;
        try
        {
            var api = new AdminApi(RelayUrlBox.Text.Trim(), AdminTokenBox.Password);
            await api.RevokeDeviceAsync(device.DeviceId, CancellationToken.None);
            // The refresh clears the selection, so finally leaves Revoke disabled. If revocation
            // fails, no refresh runs and the button follows the current selection.
            await RefreshDevicesAsync();
        }
        catch (Exception exception)
        {
            SetError(exception.Message);
        }
        finally
        {
            RevokeButton.IsEnabled = DeviceList.SelectedItem is DeviceChannelViewModel;
        }
    }

    private void SetError(string? message)
    {
        ConnectionErrorText.Text = message ?? string.Empty;
        // A null or empty message hides the error text.
        ConnectionErrorText.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
    }
}
