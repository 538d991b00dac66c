using System.Net.Http.Headers;
using System.Net.Http.Json;
using PelsaLio.Protocol;

namespace PelsaLio.Agent;

public static class EnrollmentClient
{
    /// <summary>
    /// The token and name are checked before any request, so a slip in the form never reaches the
    /// relay; a refusal from the relay carries its own ApiError message.
    /// </summary>
    public static async Task<EnrollDeviceResponse> EnrollAsync(
        string relayUrl,
        string adminToken,
        string deviceName,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(adminToken))
            throw new InvalidOperationException("Введите токен администратора.");
        if (!SessionText.IsValidDeviceName(deviceName))
            throw new InvalidOperationException("Имя компьютера должно содержать от 2 до 80 символов без управляющих знаков.");

        using var client = new HttpClient
        {
            BaseAddress = RelayUri.ApiBase(relayUrl),
            Timeout = TimeSpan.FromSeconds(20),
            DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("Bearer", adminToken.Trim()) },
        };
        using var response = await client.PostAsJsonAsync(
            "api/v1/devices", new EnrollDeviceRequest(deviceName), Wire.Json, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            ApiError? error = null;
            try { error = await response.Content.ReadFromJsonAsync<ApiError>(Wire.Json, cancellationToken); }
            catch (Exception exception) when (exception is System.Text.Json.JsonException or NotSupportedException) { }
            throw new InvalidOperationException(error?.Message ?? $"Сервер вернул HTTP {(int)response.StatusCode}.");
        }
        return await response.Content.ReadFromJsonAsync<EnrollDeviceResponse>(Wire.Json, cancellationToken)
            ?? throw new InvalidOperationException("Сервер вернул пустой ответ.");
    }
}
