using Microsoft.AspNetCore.Builder;
using PelsaLio.RelayStub;

namespace PelsaLio.Tests;

/// <summary>The relay stand-in started in-process on a free loopback port, stopped on dispose.</summary>
public sealed class RelayHost : IAsyncDisposable
{
    private readonly WebApplication _app;

    private RelayHost(WebApplication app, string url, string adminToken)
    {
        _app = app;
        Url = url;
        AdminToken = adminToken;
    }

    public string Url { get; }
    public string AdminToken { get; }

    public static async Task<RelayHost> StartAsync()
    {
        var token = Guid.NewGuid().ToString("N");
        // Port 0 lets the OS pick a free port, and a fresh token per host keeps tests from sharing
        // credentials.
        var app = Relay.Build(["--urls", "http://127.0.0.1:0", "--AdminToken", token, "--Logging:LogLevel:Default=Warning"]);
        await app.StartAsync();
        // The bound address is only known after StartAsync, so Urls is read here.
        return new RelayHost(app, app.Urls.Single(), token);
    }

    public async ValueTask DisposeAsync()
    {
        // The app is stopped before it is disposed.
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
