/*
 * Wraps the relay's admin HTTP API: listing devices, issuing a session ticket for one device,
 * reading its audit log and revoking it. The constructor checks the relay address and rejects a
 * blank token, so every later call can rely on both. Each call builds its own short-lived
 * HttpClient through CreateClient, sends one request, and passes the response through
 * EnsureSuccessAsync before reading the JSON body with Wire.Json.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using PelsaLio.Protocol;

namespace PelsaLio.Operator;

public sealed class AdminApi
{
    private readonly string _relayUrl;
    private readonly string _token;

    public AdminApi(string relayUrl, string token)
    {
        // RelayUri.TryCreate accepts https, and accepts http only for a loopback address or a host
        // named localhost, so any other address fails here rather than on the first request.
        if (!RelayUri.TryCreate(relayUrl, out _))
            throw new InvalidOperationException("Укажите корректный адрес HTTPS. HTTP разрешён только для localhost.");
        if (string.IsNullOrWhiteSpace(token))
            throw new InvalidOperationException("Введите токен администратора.");
        _relayUrl = relayUrl;
        _token = token;
    }

    public async Task<IReadOnlyList<DeviceSummary>> GetDevicesAsync(CancellationToken cancellationToken)
    {
        using var client = CreateClient();
        using var response = await client.GetAsync("api/v1/devices", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // A JSON null body gives an empty list instead of null.
        return await response.Content.ReadFromJsonAsync<List<DeviceSummary>>(Wire.Json, cancellationToken) ?? [];
    }

    public async Task<TicketResponse> CreateTicketAsync(string deviceId, CancellationToken cancellationToken)
    {
        using var client = CreateClient();
        // The device id is percent-escaped so that a '/' or '?' in it stays inside one path
        // segment.
        using var response = await client.PostAsync($"api/v1/devices/{Uri.EscapeDataString(deviceId)}/ticket", null, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // Unlike the list calls, a null body is an error here, because the caller needs the
        // ticket.
        return await response.Content.ReadFromJsonAsync<TicketResponse>(Wire.Json, cancellationToken)
            ?? throw new InvalidOperationException("Сервер вернул пустой ответ.");
    }

    public async Task<IReadOnlyList<AuditEntry>> GetAuditAsync(string deviceId, CancellationToken cancellationToken)
    {
        using var client = CreateClient();
        using var response = await client.GetAsync("api/v1/audit?deviceId=" + Uri.EscapeDataString(deviceId) + "&limit=100", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<AuditEntry>>(Wire.Json, cancellationToken) ?? [];
    }

    public async Task RevokeDeviceAsync(string deviceId, CancellationToken cancellationToken)
    {
        using var client = CreateClient();
        using var response = await client.DeleteAsync("api/v1/devices/" + Uri.EscapeDataString(deviceId), cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// ApiBase ends the address with a slash, so relative paths such as "api/v1/devices" are added
    /// after the relay's own path instead of replacing its last segment.
    /// </summary>
    private HttpClient CreateClient()
        => new()
        {
            BaseAddress = RelayUri.ApiBase(_relayUrl),
            Timeout = TimeSpan.FromSeconds(20),
            DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("Bearer", _token.Trim()) },
        };

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode) return;
        ApiError? error = null;
        // An error body may not be JSON. Only JsonException and NotSupportedException are
        // swallowed, and in that case the status code is used instead; other exceptions, including
        // cancellation, still propagate.
        try { error = await response.Content.ReadFromJsonAsync<ApiError>(Wire.Json, cancellationToken); }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or NotSupportedException) { }
        // For example, a 401 response with no readable ApiError gives a message that contains
        // "HTTP 401".
        throw new InvalidOperationException(error?.Message ?? $"Сервер вернул HTTP {(int)response.StatusCode}.");
    }
}
