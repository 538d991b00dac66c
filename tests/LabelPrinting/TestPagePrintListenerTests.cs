using System.Net;
using System.Text;
using System.Text.Json;
using PelsaLio.Agent;
using ZennoVan.Labels;

namespace PelsaLio.Tests.LabelPrinting;

[Collection(LabelFiles.Name)]
public sealed class TestPagePrintListenerTests
{
    private const string Origin = "https://labels-portal.example";
    /// <summary>
    /// The listener is reached on this fixed loopback port.
    /// </summary>
    private static readonly HttpClient Client = new() { BaseAddress = new Uri("http://127.0.0.1:49821/") };

    // The automation is never initialized, so no print worker or spooler watch runs: a queued
    // job stays in its queue and the test touches no Windows API.
    [Fact]
    public async Task QueuesALabelOnlyForThePortalWhileTheTestPageModeIsStarted()
    {
        using var printing = new LabelPrintingAutomation();
        using var listener = new TestPagePrintListener(printing);
        listener.Start();

        // A foreign Origin is refused with 403 even on a valid route with a valid body.
        using (var foreign = await Send(HttpMethod.Post, "print", "{}", "https://evil.example"))
            Assert.Equal(HttpStatusCode.Forbidden, foreign.StatusCode);

        // The preflight has no body. It must answer 204 and name only the portal origin and the
        // two allowed methods.
        using (var preflight = await Send(HttpMethod.Options, "print", null))
        {
            Assert.Equal(HttpStatusCode.NoContent, preflight.StatusCode);
            Assert.Equal(Origin, preflight.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Equal("POST, OPTIONS", preflight.Headers.GetValues("Access-Control-Allow-Methods").Single());
        }

        using (var route = await Send(HttpMethod.Post, "other", "{}"))
            Assert.Equal(HttpStatusCode.NotFound, route.StatusCode);
        // A body that is not a JSON label gets 400, not 409, even while the mode is off.
        using (var tiny = await Send(HttpMethod.Post, "print", "x"))
            Assert.Equal(HttpStatusCode.BadRequest, tiny.StatusCode);

        const string label = """{"cell":" a-12 ","code":"2037781100012"}""";
        // A valid label with the test-page mode off gets 409, and its error text tells the
        // operator how to start the mode.
        using (var off = await Send(HttpMethod.Post, "print", label))
        {
            Assert.Equal(HttpStatusCode.Conflict, off.StatusCode);
            Assert.Equal("В Bobr Scan выберите режим «Из тестовой страницы» и нажмите «Начать печать».",
                await Error(off));
        }

        // Enabled stays false, so this mode queues labels without ordinary printing being on. A
        // delay of 0 keeps the job from waiting.
        await printing.ApplyAsync(printing.Settings with
        {
            TestPagePrintEnabled = true, Enabled = false, PrinterName = "XP-365B", PrintDelaySeconds = 0
        });
        using (var queued = await Send(HttpMethod.Post, "print", label))
            Assert.Equal(HttpStatusCode.Accepted, queued.StatusCode);
        // The cell is trimmed and upper-cased: " a-12 " becomes "A-12".
        Assert.Equal("Тестовая витрина: ячейка A-12 добавлена в очередь печати", printing.Status);
    }

    private static Task<HttpResponseMessage> Send(HttpMethod method, string path, string? body, string origin = Origin)
    {
        var request = new HttpRequestMessage(method, path);
        request.Headers.Add("Origin", origin);
        if (body is not null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        return Client.SendAsync(request);
    }

    private static async Task<string?> Error(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("error").GetString();
}
