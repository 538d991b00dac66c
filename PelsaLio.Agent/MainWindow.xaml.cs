/*
 * Runs the agent's only window. On load it reads the saved configuration. If there is one, it
 * locks the enrollment form and starts the relay connection. If not, it waits for enrollment with
 * an admin token, saves the returned device identity and then starts the connection. The pause
 * button, the tray menu and the running connection all share _accessAllowed, and the connection
 * reads it through a delegate, so a toggle applies without a restart. Closing or minimizing only
 * hides the window. Only ExitApplication lets it close, after it cancels the connection and
 * disposes the tray icon.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using PelsaLio.Protocol;

namespace PelsaLio.Agent;

public partial class MainWindow : Window
{
    /// <summary>
    /// A single connection object serves the whole window lifetime, and each StartConnection call
    /// reuses it with a fresh cancellation token.
    /// </summary>
    private readonly AgentConnection _connection = new();
    private readonly TrayStatus _tray = new();
    /// <summary>
    /// Null until the first start. StartConnection cancels and replaces it, and reset and exit
    /// cancel it.
    /// </summary>
    private CancellationTokenSource? _connectionCancellation;
    /// <summary>
    /// Null means the computer is not enrolled, and ToggleAccessAsync then does nothing.
    /// </summary>
    private AgentConfiguration? _configuration;
    /// <summary>
    /// While this is false, the Closing handler cancels the close and hides the window instead.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Starts as true. Load overwrites it from the saved configuration, and reset sets it back to
    /// true.
    /// </summary>
    private bool _accessAllowed = true;

    public MainWindow()
    {
        InitializeComponent();
        DeviceNameBox.Text = Environment.MachineName;
        Loaded += MainWindow_OnLoaded;
        Closing += MainWindow_OnClosing;
        // A minimized window is hidden, so only the tray icon can bring it back.
        StateChanged += (_, _) =>
        {
            if (WindowState == WindowState.Minimized) Hide();
        };
        // The tray handlers run through Dispatcher.Invoke so that UI members are touched on the
        // window's dispatcher. For the toggle, Invoke returns once ToggleAccessAsync reaches its
        // first await, so the tray click does not wait for the save.
        _tray.ShowRequested += () => Dispatcher.Invoke(ShowFromTray);
        _tray.ToggleAccessRequested += () => Dispatcher.Invoke(() => ToggleAccessAsync());
        _tray.ExitRequested += () => Dispatcher.Invoke(ExitApplication);

        _connection.StatusChanged += OnConnectionStatusChanged;
    }

    private async void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
    {
        // A null result counts as not enrolled: the form stays editable and no connection starts.
        _configuration = await AgentConfigStore.LoadAsync();
        if (_configuration is null)
        {
            SetStatus("Требуется регистрация", "amber");
            return;
        }

        RelayUrlBox.Text = _configuration.RelayUrl;
        DeviceNameBox.Text = _configuration.DeviceName;
        DeviceIdText.Text = _configuration.DeviceId;
        _accessAllowed = _configuration.AccessAllowed;
        // Once enrolled, the enrollment inputs are disabled and only pause and reset stay active.
        RelayUrlBox.IsEnabled = false;
        DeviceNameBox.IsEnabled = false;
        AdminTokenBox.IsEnabled = false;
        EnrollButton.IsEnabled = false;
        PauseButton.IsEnabled = true;
        ResetButton.IsEnabled = true;
        UpdateAccessControls();
        StartConnection(_configuration);
    }

    private async void EnrollButton_OnClick(object sender, RoutedEventArgs e)
    {
        FormErrorText.Visibility = Visibility.Collapsed;
        // The button stays disabled while the request awaits, so a second click cannot send a
        // second enrollment.
        EnrollButton.IsEnabled = false;
        EnrollButton.Content = "Регистрация…";

        try
        {
            var relayUrl = RelayUrlBox.Text.Trim();
            // The address is checked before any network call. A failure throws into the catch
            // below, which shows the message in the form and re-enables the button.
            if (!RelayUri.TryCreate(relayUrl, out _))
                throw new InvalidOperationException("Укажите корректный адрес HTTPS. HTTP разрешён только для localhost.");

            // CancellationToken.None means the window cannot cancel this request while it is in
            // flight.
            var response = await EnrollmentClient.EnrollAsync(
                relayUrl,
                AdminTokenBox.Password,
                DeviceNameBox.Text.Trim(),
                CancellationToken.None);

            // The saved configuration keeps the trimmed relay URL as typed, but it takes the
            // device name from the server's response rather than from the box. Access starts as
            // allowed.
            _configuration = new AgentConfiguration(
                relayUrl,
                response.DeviceId,
                response.Name,
                response.DeviceSecret,
                true);
            await AgentConfigStore.SaveAsync(_configuration);

            // The admin token box is emptied once enrollment has succeeded.
            AdminTokenBox.Clear();
            DeviceIdText.Text = response.DeviceId;
            RelayUrlBox.IsEnabled = false;
            DeviceNameBox.IsEnabled = false;
            AdminTokenBox.IsEnabled = false;
            EnrollButton.Content = "Компьютер зарегистрирован";
            PauseButton.IsEnabled = true;
            ResetButton.IsEnabled = true;
            // A pause from before a reset would otherwise still label the button.
            UpdateAccessControls();
            StartConnection(_configuration);
        }
        catch (Exception error)
        {
            FormErrorText.Text = error.Message;
            FormErrorText.Visibility = Visibility.Visible;
            EnrollButton.IsEnabled = true;
            EnrollButton.Content = "Повторить регистрацию";
            SetStatus("Ошибка регистрации", "red");
        }
    }

    private async void PauseButton_OnClick(object sender, RoutedEventArgs e)
    {
        await ToggleAccessAsync();
    }

    /// <summary>
    /// Flips the flag first, then saves a copy of the configuration. Only IO and permission errors
    /// are caught here, so anything else propagates to the caller. Pausing tells the connection
    /// directly. Resuming tells it nothing, because the connection reads _accessAllowed through the
    /// delegate given in StartConnection.
    /// </summary>
    private async Task ToggleAccessAsync()
    {
        if (_configuration is null) return;
        _accessAllowed = !_accessAllowed;
        FormErrorText.Visibility = Visibility.Collapsed;
        // The record `with` expression builds a new configuration, which replaces the stored one.
        _configuration = _configuration with { AccessAllowed = _accessAllowed };
        try
        {
            await AgentConfigStore.SaveAsync(_configuration);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // The change still holds until the agent restarts, so the controls below show it.
            FormErrorText.Text = "Не удалось сохранить состояние доступа: " + error.Message;
            FormErrorText.Visibility = Visibility.Visible;
        }
        UpdateAccessControls();
        if (!_accessAllowed)
            _connection.PauseAccess();
    }

    /// <summary>
    /// This also resets SessionText, overwriting any session label the status handler showed.
    /// Because SetStatus updates the tray, the tray's toggle item text follows as well.
    /// </summary>
    private void UpdateAccessControls()
    {
        PauseButton.Content = _accessAllowed ? "Приостановить доступ" : "Возобновить доступ";
        PauseButton.Background = FindBrush(_accessAllowed ? "RedBrush" : "CyanBrush");
        PauseButton.Foreground = FindBrush("DangerTextBrush");
        SessionText.Text = _accessAllowed
            ? "Нет активного подключения"
            : "Новые сеансы заблокированы локально";
        SetStatus(
            _accessAllowed ? "Доступ разрешён" : "Доступ приостановлен",
            _accessAllowed ? "cyan" : "amber");
    }

    private void ExitButton_OnClick(object sender, RoutedEventArgs e)
    {
        ExitApplication();
    }

    private void ResetButton_OnClick(object sender, RoutedEventArgs e)
    {
        // The dialog defaults to No, so pressing Enter keeps the registration.
        var result = MessageBox.Show(
            "Сбросить регистрацию этого компьютера? Текущий ключ будет удалён локально. " +
            "Для повторного подключения потребуется токен администратора.",
            "Сброс регистрации",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);
        if (result != MessageBoxResult.Yes) return;

        // The file is deleted first. If that fails, the method returns before anything else
        // changes, and the connection keeps running.
        try
        {
            AgentConfigStore.Delete();
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            FormErrorText.Text = "Не удалось удалить локальную регистрацию: " + error.Message;
            FormErrorText.Visibility = Visibility.Visible;
            return;
        }
        // The current run's token is cancelled and access is paused before the configuration is
        // cleared.
        _connectionCancellation?.Cancel();
        _connection.PauseAccess();
        _configuration = null;
        _accessAllowed = true;
        RelayUrlBox.IsEnabled = true;
        DeviceNameBox.IsEnabled = true;
        AdminTokenBox.IsEnabled = true;
        EnrollButton.IsEnabled = true;
        EnrollButton.Content = "Зарегистрировать компьютер";
        PauseButton.IsEnabled = false;
        ResetButton.IsEnabled = false;
        DeviceIdText.Text = "—";
        SessionText.Text = "Нет активного подключения";
        SetStatus("Требуется регистрация", "amber");
    }

    private void MainWindow_OnClosing(object? sender, CancelEventArgs e)
    {
        if (_allowClose)
            return;

        e.Cancel = true;
        Hide();
    }

    /// <summary>
    /// Cancels any previous run before creating a new source, so only the latest RunAsync holds a
    /// live token. The returned task is discarded, so this method does not observe exceptions from
    /// RunAsync.
    /// </summary>
    private void StartConnection(AgentConfiguration configuration)
    {
        _connectionCancellation?.Cancel();
        _connectionCancellation = new CancellationTokenSource();
        _ = _connection.RunAsync(configuration, () => _accessAllowed, _connectionCancellation.Token);
    }

    private void OnConnectionStatusChanged(AgentStatus status)
    {
        Dispatcher.Invoke(() =>
        {
            // While access is paused, incoming statuses are ignored so they cannot overwrite the
            // paused labels.
            if (!_accessAllowed)
            {
                SetStatus("Доступ приостановлен", "amber");
                SessionText.Text = "Новые сеансы заблокированы локально";
                return;
            }
            SetStatus(status.Label, status.Tone);
            SessionText.Text = status.SessionLabel;
        });
    }

    /// <summary>
    /// Updates the status text, the window title, the tray and the lamp together. Tone "cyan" maps
    /// to CyanBrush and "red" to RedBrush; any other value, such as "amber", falls back to
    /// AmberBrush.
    /// </summary>
    private void SetStatus(string label, string tone)
    {
        StatusText.Text = label;
        Title = $"PelsaLio Agent — {label}";
        _tray.Update(label, _accessAllowed);
        StatusLamp.Fill = FindBrush(tone switch
        {
            "cyan" => "CyanBrush",
            "red" => "RedBrush",
            _ => "AmberBrush"
        });
    }

    private Brush FindBrush(string key)
    {
        // FindResource throws if the key is missing. These keys are the ones
        // WindowAppearance.ApplyTheme may replace.
        return (Brush)FindResource(key);
    }

    internal void ShowFromTray()
    {
        // Minimizing hid the window, so Show is followed by restoring Normal state and Activate to
        // bring it forward.
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    private void ExitApplication()
    {
        // Setting _allowClose before Close lets the Closing handler allow the close. The tray icon
        // is disposed so it does not stay in the notification area.
        _allowClose = true;
        _connectionCancellation?.Cancel();
        _tray.Dispose();
        Close();
    }
}
