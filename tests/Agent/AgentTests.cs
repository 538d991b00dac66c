using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using PelsaLio.Agent;
using PelsaLio.Protocol;

namespace PelsaLio.Tests.Agent;

public class AgentTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task EnrolmentIsSavedAndForgotten()
    {
        await using var relay = await RelayHost.StartAsync();

        var device = await EnrollmentClient.EnrollAsync(relay.Url, relay.AdminToken, "Касса 1", CancellationToken.None);
        Assert.Equal("Касса 1", device.Name);
        Assert.False(string.IsNullOrEmpty(device.DeviceId));

        var configuration = new AgentConfiguration(relay.Url, device.DeviceId, device.Name, device.DeviceSecret, false);
        await AgentConfigStore.SaveAsync(configuration);
        // Only an equal configuration may come back, and after Delete loading gives null.
        Assert.Equal(configuration, await AgentConfigStore.LoadAsync());
        AgentConfigStore.Delete();
        Assert.Null(await AgentConfigStore.LoadAsync());
    }

    /// <summary>
    /// Each row breaks a single field: a blank token or a one-letter name.
    /// </summary>
    [Theory]
    [InlineData(" ", "Касса 1")]
    [InlineData("token", "К")]
    public async Task FormSlipsAreRefusedBeforeAnyRequest(string token, string name)
    {
        // Nothing listens there: a request would fail with HttpRequestException instead.
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => EnrollmentClient.EnrollAsync("http://127.0.0.1:9", token, name, CancellationToken.None));
    }

    [Fact]
    public async Task ConnectionReportsConnectedThenLostWhenRevoked()
    {
        await using var relay = await RelayHost.StartAsync();
        await using var agent = await Agent.StartAsync(relay, () => true);

        using var admin = Admin(relay);
        (await admin.DeleteAsync($"api/v1/devices/{agent.Configuration.DeviceId}")).EnsureSuccessStatusCode();

        // Revoking the device makes the relay close the agent's socket, and the agent then reports
        // red.
        await agent.WaitForAsync("red");
    }

    [Fact]
    public async Task SessionIsDeniedWhileAccessIsPaused()
    {
        await using var relay = await RelayHost.StartAsync();
        // Access is paused, so the agent itself must answer the session start with a denied
        // status.
        await using var agent = await Agent.StartAsync(relay, () => false);
        using var admin = Admin(relay);
        using var ticketResponse = await admin.PostAsync($"api/v1/devices/{agent.Configuration.DeviceId}/ticket", null);
        var ticket = await ticketResponse.Content.ReadFromJsonAsync<TicketResponse>(Wire.Json);

        using var timeout = new CancellationTokenSource(Timeout);
        using var session = new ClientWebSocket();
        await session.ConnectAsync(RelayUri.WebSocket(relay.Url, "api/v1/operator/ws"), timeout.Token);
        // The hello has to be the first message on the socket, or the relay closes it.
        await SendAsync(session, new OperatorHello("operator.hello", ticket!.Ticket, Wire.Version), timeout.Token);
        await SendAsync(session, new SessionStart(), timeout.Token);

        // The status is expected as a single message within 4096 bytes.
        var buffer = new byte[4096];
        var received = await session.ReceiveAsync(buffer, timeout.Token);
        var status = JsonSerializer.Deserialize<SessionStatus>(buffer.AsSpan(0, received.Count), Wire.Json);
        Assert.Equal("denied", status!.State);
        Assert.False(string.IsNullOrEmpty(status.Message));
    }

    private static HttpClient Admin(RelayHost relay) => new()
    {
        BaseAddress = RelayUri.ApiBase(relay.Url),
        DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("Bearer", relay.AdminToken) },
    };

    private static Task SendAsync<T>(ClientWebSocket socket, T message, CancellationToken cancellationToken)
        => socket.SendAsync(Encoding.UTF8.GetBytes(Wire.Serialize(message)), WebSocketMessageType.Text, true, cancellationToken);

    /// <summary>An enrolled AgentConnection running against the relay until it reports connected.</summary>
    private sealed class Agent : IAsyncDisposable
    {
        /// <summary>
        /// Unbounded, so TryWrite in the event handler never fails and no status is lost.
        /// </summary>
        private readonly Channel<AgentStatus> _statuses = Channel.CreateUnbounded<AgentStatus>();
        private readonly CancellationTokenSource _stop = new();
        private Task _run = Task.CompletedTask;

        public required AgentConfiguration Configuration { get; init; }

        public static async Task<Agent> StartAsync(RelayHost relay, Func<bool> accessAllowed)
        {
            var device = await EnrollmentClient.EnrollAsync(relay.Url, relay.AdminToken, "Касса 2", CancellationToken.None);
            var agent = new Agent
            {
                Configuration = new AgentConfiguration(relay.Url, device.DeviceId, device.Name, device.DeviceSecret, true),
            };
            var connection = new AgentConnection();
            // Subscribed before RunAsync, so the first status cannot be missed.
            connection.StatusChanged += status => agent._statuses.Writer.TryWrite(status);
            agent._run = connection.RunAsync(agent.Configuration, accessAllowed, agent._stop.Token);
            await agent.WaitForAsync("cyan");
            return agent;
        }

        public async Task WaitForAsync(string tone)
        {
            using var timeout = new CancellationTokenSource(Timeout);
            // This skips and consumes statuses until the tone appears, so a later wait sees only
            // newer ones. It throws if the tone does not appear within 10 seconds.
            while ((await _statuses.Reader.ReadAsync(timeout.Token)).Tone != tone) { }
        }

        /// <summary>A cancelled run must end quietly.</summary>
        public async ValueTask DisposeAsync()
        {
            _stop.Cancel();
            // A run that does not end within the timeout throws TimeoutException, and an exception
            // from the run reaches the test.
            await _run.WaitAsync(Timeout);
            _stop.Dispose();
        }
    }
}
