using System.IO;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using PelsaLio.Protocol;

namespace PelsaLio.Operator;

/// <summary>
/// One remote-control session through the relay's operator socket: shows the agent's frames,
/// sends mouse and keyboard input over them and installer requests, and shows the agent's status
/// messages. The receive loop runs off the UI thread; every UI change goes through the Dispatcher.
/// </summary>
public partial class RemoteSessionWindow : Window
{
    private static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds(5);

    private readonly string _relayUrl;
    private readonly string _ticket;
    private readonly ClientWebSocket _socket = new();
    // ClientWebSocket allows only one send at a time; input, acknowledgements and the stop
    // message come from different threads.
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly CancellationTokenSource _stop = new();
    private readonly byte[] _receiveBuffer = new byte[64 * 1024];
    private volatile bool _active;
    private volatile bool _ended;
    private Point _lastMove = new(double.NaN, double.NaN);

    public RemoteSessionWindow(string relayUrl, string ticket, string deviceName, string deviceId)
    {
        InitializeComponent();
        _relayUrl = relayUrl;
        _ticket = ticket;
        Title = $"{deviceName} ({deviceId}) · удалённое управление";
        Loaded += (_, _) =>
        {
            // Keyboard input is read from the window itself, so it takes focus from the start.
            Focus();
            _ = Task.Run(RunAsync);
        };
    }

    private async Task RunAsync()
    {
        string ending;
        try
        {
            await _socket.ConnectAsync(RelayUri.WebSocket(_relayUrl, "api/v1/operator/ws"), _stop.Token);
            await SendAsync(new OperatorHello("operator.hello", _ticket, Wire.Version));
            await SendAsync(new SessionStart());
            ShowStatus("Ожидание ответа компьютера…");
            ending = await ReceiveUntilEndAsync();
        }
        catch (Exception exception)
        {
            ending = $"Соединение прервано: {exception.Message}";
        }

        _ended = true;
        ShowStatus(ending);
        try
        {
            // Closed already when the window's close started the handshake or the relay ended it.
            if (_socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                using var timeout = new CancellationTokenSource(CloseTimeout);
                await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, timeout.Token);
            }
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException or InvalidOperationException) { }
        finally
        {
            _socket.Dispose();
        }
    }

    /// <summary>
    /// Returns the text to show when the session ends: the relay closed the socket, or the agent
    /// reported that it paused, denied or failed the session.
    /// </summary>
    private async Task<string> ReceiveUntilEndAsync()
    {
        while (true)
        {
            var (type, payload) = await ReceiveMessageAsync();
            if (type == WebSocketMessageType.Close)
                return _socket.CloseStatus == WebSocketCloseStatus.PolicyViolation
                    ? "Сервер отклонил сеанс: билет недействителен или компьютер не в сети."
                    : "Соединение с компьютером закрыто.";
            if (type == WebSocketMessageType.Binary)
            {
                await ShowFrameAsync(payload);
                continue;
            }

            if (!ControlEnvelope.TryReadType(payload, out var kind)) continue;
            if (kind == "session.status" && Read<SessionStatus>(payload) is { } status)
            {
                if (status.State is "paused" or "denied" or "failed")
                    return "Сеанс завершён. " + (status.Message ?? status.State switch
                    {
                        "paused" => "Пользователь компьютера приостановил доступ.",
                        "denied" => "Доступ к компьютеру приостановлен.",
                        _ => "Ошибка на удалённом компьютере.",
                    });
                _active = status.State == "active";
                ShowStatus(status.Message ?? (_active ? "Сеанс активен." : status.State));
            }
            else if (kind == "installer.status" && Read<InstallerStatus>(payload) is { } installer)
            {
                // The agent's message already says whether the installer started.
                ShowStatus(installer.ProcessId is { } id ? $"{installer.Message} Процесс {id}." : installer.Message);
            }
        }
    }

    /// <summary>
    /// Reassembles one whole message; a message over the wire limit for its kind ends the session.
    /// </summary>
    private async Task<(WebSocketMessageType Type, byte[] Payload)> ReceiveMessageAsync()
    {
        using var message = new MemoryStream();
        while (true)
        {
            var result = await _socket.ReceiveAsync(_receiveBuffer, _stop.Token);
            if (result.MessageType == WebSocketMessageType.Close) return (result.MessageType, []);
            var limit = result.MessageType == WebSocketMessageType.Binary ? Wire.MaxFrameBytes : Wire.MaxControlMessageBytes;
            if (message.Length + result.Count > limit)
                throw new InvalidDataException("сообщение превышает допустимый размер.");
            message.Write(_receiveBuffer, 0, result.Count);
            if (result.EndOfMessage) return (result.MessageType, message.ToArray());
        }
    }

    /// <summary>
    /// The acknowledgement follows the frame's display. A frame whose JPEG does not decode is
    /// acknowledged too, so it does not hold a place in the agent's frame window for good.
    /// </summary>
    private async Task ShowFrameAsync(byte[] packet)
    {
        if (!FramePacket.TryRead(packet, out _, out _, out var sequence, out _)) return;
        if (DecodeFrame(packet) is { } frame)
            await Dispatcher.InvokeAsync(() => ScreenImage.Source = frame);
        await SendAsync(new FrameAcknowledgement("frame.ack", sequence));
    }

    /// <summary>
    /// Frozen so the image decoded on the receive thread can be shown on the UI thread.
    /// </summary>
    private static BitmapImage? DecodeFrame(byte[] packet)
    {
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = new MemoryStream(packet, FramePacket.HeaderSize, packet.Length - FramePacket.HeaderSize, writable: false);
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception exception) when (exception is NotSupportedException or FormatException or ExternalException or IOException)
        {
            return null;
        }
    }

    private static T? Read<T>(byte[] payload) where T : class
    {
        try { return JsonSerializer.Deserialize<T>(payload, Wire.Json); }
        catch (JsonException) { return null; }
    }

    private async Task SendAsync(object message)
    {
        // Serialized as object, so System.Text.Json writes the message's own record type.
        var bytes = Encoding.UTF8.GetBytes(Wire.Serialize(message));
        await _sendLock.WaitAsync();
        try { await _socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
        finally { _sendLock.Release(); }
    }

    /// <summary>
    /// Input and installer requests from UI handlers; a failed send needs no message here, as
    /// the receive loop then ends and says why.
    /// </summary>
    private async void Post(object message)
    {
        if (_ended || _socket.State != WebSocketState.Open) return;
        try { await SendAsync(message); }
        catch (Exception exception) when (exception is WebSocketException or ObjectDisposedException or InvalidOperationException) { }
    }

    private void ShowStatus(string text)
        => Dispatcher.InvokeAsync(() =>
        {
            StatusText.Text = text;
            InstallerButton.IsEnabled = _active && !_ended;
        });

    private void ScreenImage_OnMouseMove(object sender, MouseEventArgs e) => SendMouse("move", e, null, 0);

    private void ScreenImage_OnMouseWheel(object sender, MouseWheelEventArgs e) => SendMouse("wheel", e, null, e.Delta);

    private void ScreenImage_OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (ButtonName(e.ChangedButton) is not { } button) return;
        // Captured so the release outside the image still reaches the remote computer.
        ScreenImage.CaptureMouse();
        SendMouse("down", e, button, 0);
    }

    private void ScreenImage_OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (ButtonName(e.ChangedButton) is not { } button) return;
        ScreenImage.ReleaseMouseCapture();
        SendMouse("up", e, button, 0);
    }

    private static string? ButtonName(MouseButton button) => button switch
    {
        MouseButton.Left => "left",
        MouseButton.Right => "right",
        MouseButton.Middle => "middle",
        _ => null,
    };

    /// <summary>
    /// The Image is sized to the shown frame (Stretch Uniform), so its own size gives the
    /// fractions; positions outside it while captured are clamped to the edge.
    /// </summary>
    private void SendMouse(string action, MouseEventArgs e, string? button, int delta)
    {
        if (ScreenImage.ActualWidth <= 0 || ScreenImage.ActualHeight <= 0) return;
        var position = e.GetPosition(ScreenImage);
        var point = new Point(
            Math.Clamp(position.X / ScreenImage.ActualWidth, 0, 1),
            Math.Clamp(position.Y / ScreenImage.ActualHeight, 0, 1));
        // WPF also raises MouseMove when a new frame is laid out under a resting pointer; sending
        // that again would keep pulling the remote cursor back.
        if (action == "move" && point == _lastMove) return;
        _lastMove = point;
        Post(new MouseInput("input.mouse", action, point.X, point.Y, button, delta));
    }

    private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e) => SendKey("down", e);

    private void Window_OnPreviewKeyUp(object sender, KeyEventArgs e) => SendKey("up", e);

    /// <summary>
    /// Handled keys go to the remote computer only, so Alt, Tab or Enter do not act on this
    /// window as well.
    /// </summary>
    private void SendKey(string action, KeyEventArgs e)
    {
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var virtualKey = KeyInterop.VirtualKeyFromKey(key);
        if (virtualKey == 0) return;
        e.Handled = true;
        Post(new KeyboardInput("input.keyboard", action, virtualKey, IsExtended(key)));
    }

    /// <summary>
    /// WPF does not pass the keyboard's extended flag on; these are the keys that carry it.
    /// </summary>
    private static bool IsExtended(Key key)
        => key is Key.RightCtrl or Key.RightAlt or Key.Insert or Key.Delete or Key.Home or Key.End
            or Key.PageUp or Key.PageDown or Key.Left or Key.Up or Key.Right or Key.Down
            or Key.NumLock or Key.Divide or Key.LWin or Key.RWin or Key.Apps or Key.PrintScreen;

    private void InstallerButton_OnClick(object sender, RoutedEventArgs e)
    {
        var dialog = new InstallerLaunchDialog { Owner = this };
        if (dialog.ShowDialog() != true) return;
        Post(new InstallerLaunch("installer.launch", dialog.InstallerPath));
        StatusText.Text = "Запрос на запуск установщика отправлен.";
    }

    /// <summary>
    /// Sends SessionStop and starts the close handshake; the receive loop sees the relay's answer
    /// and disposes the socket. A relay that does not answer is cut off after the timeout.
    /// </summary>
    protected override async void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        _stop.CancelAfter(CloseTimeout);
        if (_ended || _socket.State != WebSocketState.Open)
        {
            // Still connecting: nothing to stop, the connection attempt is abandoned.
            _stop.Cancel();
            return;
        }

        try
        {
            await SendAsync(new SessionStop());
            await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, _stop.Token);
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException or ObjectDisposedException or InvalidOperationException) { }
    }
}
