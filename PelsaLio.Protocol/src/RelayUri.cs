namespace PelsaLio.Protocol;

public static class RelayUri
{
    public static bool TryCreate(string value, out Uri uri)
    {
        // A trailing slash is forced so relative paths like "api/v1/devices" append to any base
        // path instead of replacing its last segment.
        if (!Uri.TryCreate(value.TrimEnd('/') + "/", UriKind.Absolute, out uri!)) return false;
        // Plain HTTP is accepted only for loopback or "localhost"; every other host must use
        // HTTPS.
        return uri.Scheme == Uri.UriSchemeHttps ||
               (uri.Scheme == Uri.UriSchemeHttp && (uri.IsLoopback || uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)));
    }

    public static Uri ApiBase(string value)
    {
        if (!TryCreate(value, out var uri))
            throw new InvalidOperationException("Некорректный адрес сервера.");
        return uri;
    }

    /// <summary>
    /// Maps https to wss and http to ws, so the socket keeps the transport security the API check
    /// required; the path is appended to the relay's base path, as the API calls' paths are.
    /// </summary>
    public static Uri WebSocket(string value, string path)
    {
        var http = ApiBase(value);
        return new UriBuilder(http)
        {
            Scheme = http.Scheme == Uri.UriSchemeHttps ? "wss" : "ws",
            Path = http.AbsolutePath + path.TrimStart('/'),
            Query = string.Empty,
        }.Uri;
    }
}
