using System.Net.Http.Headers;
using System.Net.Http.Json;
using PelsaLio.Operator;
using PelsaLio.Protocol;

namespace PelsaLio.Tests.Operator;

/// <summary>
/// The operator's calls as MainWindow makes them, through AdminApi against the relay stand-in.
/// </summary>
public sealed class AdminApiTests
{
    /// <summary>The agent's enrolment, made with a plain request.</summary>
    private static async Task<string> EnrollAsync(RelayHost relay, string name)
    {
        // Enrolment uses a bare HttpClient with the admin bearer token and the shared Wire.Json
        // options, so only the calls under test go through AdminApi.
        using var client = new HttpClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", relay.AdminToken);
        using var response = await client.PostAsJsonAsync($"{relay.Url}/api/v1/devices", new EnrollDeviceRequest(name), Wire.Json);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<EnrollDeviceResponse>(Wire.Json))!.DeviceId;
    }

    [Fact]
    public async Task ListsTheDeviceIssuesATicketAndReadsTheAuditNewestFirst()
    {
        // Each test starts its own relay, so the device list holds only what the test enrolled.
        await using var relay = await RelayHost.StartAsync();
        var deviceId = await EnrollAsync(relay, "Пункт выдачи 1");
        var api = new AdminApi(relay.Url, relay.AdminToken);

        var device = Assert.Single(await api.GetDevicesAsync(CancellationToken.None));
        // No agent has connected, so the device is offline.
        Assert.Equal((deviceId, "Пункт выдачи 1", false), (device.DeviceId, device.Name, device.Online));

        var ticket = await api.CreateTicketAsync(deviceId, CancellationToken.None);
        Assert.NotEmpty(ticket.Ticket);
        Assert.True(ticket.ExpiresAt > DateTimeOffset.UtcNow);

        var audit = await api.GetAuditAsync(deviceId, CancellationToken.None);
        // Newest first: the ticket issued after enrolment comes before it.
        Assert.Equal(["session.ticket-issued", "device.enrolled"], audit.Select(entry => entry.Action));
    }

    [Fact]
    public async Task RevokeRemovesTheDeviceAndIsAudited()
    {
        await using var relay = await RelayHost.StartAsync();
        var deviceId = await EnrollAsync(relay, "Пункт выдачи 2");
        var api = new AdminApi(relay.Url, relay.AdminToken);

        await api.RevokeDeviceAsync(deviceId, CancellationToken.None);

        // The revoked device leaves the list, but its audit can still be read, with the revocation
        // on top.
        Assert.Empty(await api.GetDevicesAsync(CancellationToken.None));
        Assert.Equal("device.revoked", (await api.GetAuditAsync(deviceId, CancellationToken.None))[0].Action);
    }

    [Fact]
    public async Task ARefusedCallShowsTheServersMessage()
    {
        await using var relay = await RelayHost.StartAsync();
        // One extra character makes the token wrong. The server's refusal text comes back as the
        // exception message.
        var api = new AdminApi(relay.Url, relay.AdminToken + "x");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => api.GetDevicesAsync(CancellationToken.None));
        Assert.Equal("Неверный токен администратора.", error.Message);
    }

    /// <summary>
    /// Both cases are refused in the constructor, before any request is made.
    /// </summary>
    [Theory]
    [InlineData("https://relay.example", " ", "Введите токен администратора.")]
    [InlineData("http://relay.example", "token", "Укажите корректный адрес HTTPS. HTTP разрешён только для localhost.")]
    public void BadSettingsAreRefusedBeforeAnyRequest(string relayUrl, string token, string message)
        => Assert.Equal(message, Assert.Throws<InvalidOperationException>(() => new AdminApi(relayUrl, token)).Message);

    [Fact]
    public void AuditRowsNameKnownActionsAndKeepUnknownOnes()
    {
        var at = DateTimeOffset.UtcNow;
        // A known action gets a readable label. An unknown one keeps its raw name, and a missing
        // address shows as a dash.
        var known = AuditEntryViewModel.FromEntry(new AuditEntry(at, "d", "session.ticket-issued", "127.0.0.1"));
        var unknown = AuditEntryViewModel.FromEntry(new AuditEntry(at, "d", "agent.updated", null));

        Assert.Equal(("Выдан одноразовый билет", "127.0.0.1"), (known.ActionLabel, known.RemoteAddress));
        Assert.Equal(("agent.updated", "—"), (unknown.ActionLabel, unknown.RemoteAddress));
    }
}
