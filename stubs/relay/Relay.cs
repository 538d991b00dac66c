// Stand-in for the PelsaLio relay server (see Program.cs): the routes and the in-memory state.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelsaLio.Protocol;

namespace PelsaLio.RelayStub;

public static class Relay
{
    private static readonly TimeSpan TicketLifetime = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan HelloTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Builds the stand-in from command-line style arguments; tests start it with
    /// <c>--urls http://127.0.0.1:0</c> and read the bound address from <c>Urls</c>.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var adminToken = builder.Configuration["AdminToken"];
        if (string.IsNullOrWhiteSpace(adminToken))
            throw new InvalidOperationException("Set the admin token: --AdminToken <token>.");
        // Same JSON as the clients' Wire.Json: camelCase, nulls left out.
        builder.Services.ConfigureHttpJsonOptions(options =>
            options.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull);
        var app = builder.Build();
        var state = new RelayState(adminToken.Trim());
        app.UseWebSockets();

        var admin = app.MapGroup("api/v1").AddEndpointFilter(async (context, next) =>
            state.IsAdmin(context.HttpContext.Request)
                ? await next(context)
                : Error(StatusCodes.Status401Unauthorized, "Неверный токен администратора."));

        admin.MapPost("devices", (EnrollDeviceRequest request, HttpContext context) =>
        {
            if (!SessionText.IsValidDeviceName(request.Name))
                return Error(StatusCodes.Status400BadRequest, "Имя компьютера должно содержать от 2 до 80 символов.");
            var device = new Device(RandomHex(16), request.Name.Trim(), RandomHex(32), DateTimeOffset.UtcNow);
            state.Devices[device.Id] = device;
            state.Audit(device.Id, "device.enrolled", context);
            return Results.Ok(new EnrollDeviceResponse(device.Id, device.Secret, device.Name));
        });

        admin.MapGet("devices", () => state.Devices.Values
            .OrderBy(device => device.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(device => new DeviceSummary(
                device.Id, device.Name, device.Agent is not null, device.CreatedAt, device.LastSeenAt))
            .ToArray());

        admin.MapPost("devices/{id}/ticket", (string id, HttpContext context) =>
        {
            if (!state.Devices.ContainsKey(id)) return UnknownDevice();
            var ticket = new TicketResponse(RandomHex(32), DateTimeOffset.UtcNow + TicketLifetime);
            state.Tickets[ticket.Ticket] = (id, ticket.ExpiresAt);
            state.Audit(id, "session.ticket-issued", context);
            return Results.Ok(ticket);
        });

        admin.MapGet("audit", (string? deviceId, int? limit) => state.ReadAudit(deviceId, Math.Clamp(limit ?? 100, 1, 1000)));

        admin.MapDelete("devices/{id}", async (string id, HttpContext context) =>
        {
            if (!state.Devices.TryRemove(id, out var device)) return UnknownDevice();
            state.Audit(id, "device.revoked", context);
            // The secret goes with the device, so the agent's next hello is refused.
            if (device.Agent is { } agent)
                await agent.CloseAsync(WebSocketCloseStatus.PolicyViolation, "revoked");
            return Results.NoContent();
        });

        app.Map("api/v1/agent/ws", context => AcceptAsync(context, app, peer => ServeAgentAsync(state, peer, context)));
        app.Map("api/v1/operator/ws", context => AcceptAsync(context, app, peer => ServeOperatorAsync(state, peer, context)));
        return app;
    }

    private static async Task AcceptAsync(HttpContext context, WebApplication app, Func<Peer, Task> serve)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        // Stopping the stand-in cancels every read, which aborts the open sockets instead of
        // waiting for them.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(
            context.RequestAborted, app.Lifetime.ApplicationStopping);
        try { await serve(new Peer(socket, lifetime.Token)); }
        catch (Exception error) when (error is WebSocketException or OperationCanceledException) { }
    }

    private static async Task ServeAgentAsync(RelayState state, Peer agent, HttpContext context)
    {
        var hello = await ReadHelloAsync<AgentHello>(agent);
        if (hello is not { Type: "agent.hello", Version: Wire.Version }
            || !state.Devices.TryGetValue(hello.DeviceId ?? "", out var device)
            || !FixedEquals(device.Secret, hello.Secret))
        {
            await agent.CloseAsync(WebSocketCloseStatus.PolicyViolation, "unauthorized");
            return;
        }
        // A reconnecting agent replaces its previous socket.
        var previous = Interlocked.Exchange(ref device.Agent, agent);
        if (previous is not null) await previous.CloseAsync(WebSocketCloseStatus.NormalClosure, "replaced");
        device.LastSeenAt = DateTimeOffset.UtcNow;
        await agent.SendTextAsync(Wire.Serialize(new AgentWelcome()));
        state.Audit(device.Id, "agent.connected", context);
        try
        {
            await ForwardAsync(agent, () => device.Operator, _ => { });
        }
        finally
        {
            if (Interlocked.CompareExchange(ref device.Agent, null, agent) == agent)
            {
                device.LastSeenAt = DateTimeOffset.UtcNow;
                state.Audit(device.Id, "agent.disconnected", context);
                // Without its agent the session is over.
                if (device.Operator is { } session) await session.CloseAsync(WebSocketCloseStatus.NormalClosure, "agent offline");
            }
        }
    }

    private static async Task ServeOperatorAsync(RelayState state, Peer session, HttpContext context)
    {
        var hello = await ReadHelloAsync<OperatorHello>(session);
        // A ticket is removed on first use, valid or not, so it can never open a second session.
        if (hello is not { Type: "operator.hello", Version: Wire.Version }
            || !state.Tickets.TryRemove(hello.Ticket ?? "", out var ticket)
            || ticket.ExpiresAt <= DateTimeOffset.UtcNow
            || !state.Devices.TryGetValue(ticket.DeviceId, out var device)
            || device.Agent is null
            || Interlocked.CompareExchange(ref device.Operator, session, null) is not null)
        {
            await session.CloseAsync(WebSocketCloseStatus.PolicyViolation, "unauthorized");
            return;
        }
        state.Audit(device.Id, "session.connected", context);
        try
        {
            await ForwardAsync(session, () => device.Agent, type =>
            {
                if (type == "installer.launch") state.Audit(device.Id, "installer.launch-requested", context);
            });
        }
        finally
        {
            Interlocked.CompareExchange(ref device.Operator, null, session);
            state.Audit(device.Id, "session.disconnected", context);
            if (device.Agent is { } agent)
            {
                try { await agent.SendTextAsync(Wire.Serialize(new SessionStop())); }
                catch (Exception error) when (error is WebSocketException or ObjectDisposedException) { }
            }
        }
    }

    /// <summary>
    /// Relays every message from <paramref name="from"/> to the current peer unchanged until the
    /// socket closes; text must be a valid control envelope, and a message with no peer is dropped.
    /// </summary>
    private static async Task ForwardAsync(Peer from, Func<Peer?> to, Action<string> onText)
    {
        while (await ReadAsync(from) is { } message)
        {
            if (message.Type == WebSocketMessageType.Text)
            {
                if (!ControlEnvelope.TryReadType(message.Payload, out var type)) continue;
                onText(type!);
            }
            if (to() is not { } peer) continue;
            try { await peer.SendAsync(message.Payload, message.Type); }
            catch (Exception error) when (error is WebSocketException or ObjectDisposedException) { }
        }
    }

    private static async Task<T?> ReadHelloAsync<T>(Peer peer) where T : class
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(peer.Token);
        timeout.CancelAfter(HelloTimeout);
        var message = await ReadAsync(peer, timeout.Token);
        if (message is not { Type: WebSocketMessageType.Text, Payload: var payload }) return null;
        try { return JsonSerializer.Deserialize<T>(payload, Wire.Json); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Reads one whole message within the wire limits; null when the socket closes or a message is
    /// over its limit (the socket is then closed).
    /// </summary>
    private static async Task<(WebSocketMessageType Type, byte[] Payload)?> ReadAsync(
        Peer peer, CancellationToken cancellationToken = default)
    {
        if (!cancellationToken.CanBeCanceled) cancellationToken = peer.Token;
        using var buffer = new MemoryStream();
        var chunk = new byte[64 * 1024];
        while (true)
        {
            var result = await peer.Socket.ReceiveAsync(chunk, cancellationToken);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                await peer.CloseAsync(WebSocketCloseStatus.NormalClosure, "closed");
                return null;
            }
            buffer.Write(chunk, 0, result.Count);
            var limit = result.MessageType == WebSocketMessageType.Text ? Wire.MaxControlMessageBytes : Wire.MaxFrameBytes;
            if (buffer.Length > limit)
            {
                await peer.CloseAsync(WebSocketCloseStatus.MessageTooBig, "too big");
                return null;
            }
            if (result.EndOfMessage) return (result.MessageType, buffer.ToArray());
        }
    }

    private static IResult Error(int status, string message) => Results.Json(new ApiError(message), Wire.Json, statusCode: status);

    private static IResult UnknownDevice() => Error(StatusCodes.Status404NotFound, "Компьютер не найден.");

    private static string RandomHex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    private static bool FixedEquals(string expected, string? actual) => actual is not null
        && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(actual));

    private sealed class RelayState(string adminToken)
    {
        private readonly List<AuditEntry> _audit = [];
        public ConcurrentDictionary<string, Device> Devices { get; } = new();
        public ConcurrentDictionary<string, (string DeviceId, DateTimeOffset ExpiresAt)> Tickets { get; } = new();

        public bool IsAdmin(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.Ordinal) && FixedEquals(adminToken, header[7..].Trim());
        }

        public void Audit(string deviceId, string action, HttpContext context)
        {
            lock (_audit)
                _audit.Add(new AuditEntry(DateTimeOffset.UtcNow, deviceId, action, context.Connection.RemoteIpAddress?.ToString()));
        }

        public AuditEntry[] ReadAudit(string? deviceId, int limit)
        {
            lock (_audit)
                return _audit.Where(entry => string.IsNullOrEmpty(deviceId) || entry.DeviceId == deviceId)
                    .Reverse().Take(limit).ToArray();
        }
    }

    private sealed class Device(string id, string name, string secret, DateTimeOffset createdAt)
    {
        public string Id { get; } = id;
        public string Name { get; } = name;
        public string Secret { get; } = secret;
        public DateTimeOffset CreatedAt { get; } = createdAt;
        public DateTimeOffset? LastSeenAt { get; set; }
        public Peer? Agent;
        public Peer? Operator;
    }

    /// <summary>One accepted socket; a socket allows one send at a time, and several senders share it.</summary>
    private sealed class Peer(WebSocket socket, CancellationToken token)
    {
        private readonly SemaphoreSlim _send = new(1, 1);
        public WebSocket Socket { get; } = socket;
        public CancellationToken Token { get; } = token;

        public Task SendTextAsync(string text) => SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text);

        public async Task SendAsync(byte[] payload, WebSocketMessageType type)
        {
            await _send.WaitAsync(Token);
            try { await Socket.SendAsync(payload, type, true, Token); }
            finally { _send.Release(); }
        }

        public async Task CloseAsync(WebSocketCloseStatus status, string reason)
        {
            await _send.WaitAsync(Token);
            try
            {
                if (Socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                    await Socket.CloseOutputAsync(status, reason, Token);
            }
            catch (WebSocketException) { }
            finally { _send.Release(); }
        }
    }
}
