/*
 * Serves a loopback HTTP endpoint that accepts a cell and code pair from one allowed browser
 * origin and passes it to the label printing automation as a test-page job. Start opens the
 * listener once and runs an accept loop in the background, and each request is handled on its own
 * task. A handler checks the origin, the method, the path and the body length, in that order,
 * before reading the JSON. It always replies with a JSON body whose status code shows the outcome.
 * Dispose cancels the shared token and closes the listener, which ends the loop.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using PelsaLio.Agent;

namespace ZennoVan.Labels;

internal sealed class TestPagePrintListener : IDisposable
{
    private const string Origin = "https://labels-portal.example";
    private const string Prefix = "http://127.0.0.1:49821/";
    private const int MaximumRequestBytes = 4096;
    private readonly LabelPrintingAutomation _printing;
    /// <summary>
    /// This token is shared by the accept loop and every handler, so cancelling it in Dispose
    /// affects all of them.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private HttpListener? _listener;
    private Task? _worker;
    private bool _disposed;

    public TestPagePrintListener(LabelPrintingAutomation printing)
    {
        _printing = printing;
    }

    public void Start()
    {
        // After a successful start, later calls do nothing. After a failed start, _worker stays
        // null, so Start can be tried again.
        if (_worker is not null)
        {
            return;
        }

        try
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add(Prefix);
            _listener.Start();
            _worker = Task.Run(() => ListenAsync(_stop.Token));
        }
        catch (HttpListenerException)
        {
            // If the prefix cannot be opened, the listener is discarded, no worker runs and the
            // exception is not rethrown.
            _listener?.Close();
            _listener = null;
        }
    }

    private async Task ListenAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // The field is read again on each pass because Dispose may close the listener from
            // another thread.
            var listener = _listener;
            if (listener is null || !listener.IsListening)
            {
                break;
            }

            HttpListenerContext context;
            try
            {
                // WaitAsync lets the stop token interrupt an accept that is still pending.
                context = await listener.GetContextAsync().WaitAsync(cancellationToken);
                // The handler is not awaited, so a slow request never blocks the next accept. The
                // handler still receives the stop token.
                _ = Task.Run(() => HandleAsync(context, cancellationToken), CancellationToken.None);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (HttpListenerException) when (cancellationToken.IsCancellationRequested)
            {
                break;
            }
        }
    }

    private async Task HandleAsync(HttpListenerContext context, CancellationToken cancellationToken)
    {
        try
        {
            var request = context.Request;
            // The origin check comes first and is exact and case-sensitive. A request from another
            // origin, or with no Origin header, gets a 403 without CORS headers.
            if (!string.Equals(request.Headers["Origin"], Origin, StringComparison.Ordinal))
            {
                await WriteJsonAsync(context.Response, 403,
                    new { ok = false, error = "Источник запроса не разрешён." }, cancellationToken);
                return;
            }

            AddCors(context.Response, request);
            if (string.Equals(request.HttpMethod, "OPTIONS", StringComparison.OrdinalIgnoreCase))
            {
                context.Response.StatusCode = 204;
                context.Response.Close();
                return;
            }

            if (!string.Equals(request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(request.Url?.AbsolutePath, "/print", StringComparison.Ordinal))
            {
                await WriteJsonAsync(context.Response, 404,
                    new { ok = false, error = "Маршрут не найден." }, cancellationToken);
                return;
            }

            // The lower bound of 2 admits "{}". A body with no declared length reports -1, so it
            // is refused just like one longer than 4096 bytes.
            if (request.ContentLength64 < 2 || request.ContentLength64 > MaximumRequestBytes)
            {
                await WriteJsonAsync(context.Response, 400,
                    new { ok = false, error = "Некорректный размер запроса." }, cancellationToken);
                return;
            }

            // Property names match case-insensitively. Malformed JSON throws JsonException, which
            // is answered with a 400 below.
            var print = await JsonSerializer.DeserializeAsync<PrintRequest>(request.InputStream,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }, cancellationToken);
            // A body of literal null deserializes to null. Properties that are missing bind as
            // null and are replaced by empty strings below.
            if (print is null)
            {
                await WriteJsonAsync(context.Response, 400,
                    new { ok = false, error = "Запрос не содержит ячейку и код." }, cancellationToken);
                return;
            }

            // Checking the cell and code is left to the automation, and an
            // InvalidOperationException from it becomes a 409 carrying its message.
            await _printing.QueueTestPagePrintAsync(print.Cell ?? string.Empty,
                print.Code ?? string.Empty, cancellationToken);
            await WriteJsonAsync(context.Response, 202,
                new { ok = true, message = "Задание передано в очередь Bobr Scan." }, cancellationToken);
        }
        catch (InvalidOperationException exception)
        {
            await WriteJsonAsync(context.Response, 409,
                new { ok = false, error = exception.Message }, cancellationToken);
        }
        catch (JsonException)
        {
            await WriteJsonAsync(context.Response, 400,
                new { ok = false, error = "Некорректный формат запроса." }, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // On shutdown, the connection is dropped instead of a reply being written through a
            // cancelled token.
            context.Response.Abort();
        }
        catch (Exception)
        {
            // CancellationToken.None lets this generic 500 reply be written even after shutdown
            // has begun.
            await WriteJsonAsync(context.Response, 500,
                new { ok = false, error = "Bobr Scan не смог принять задание." }, CancellationToken.None);
        }
    }

    private static void AddCors(HttpListenerResponse response, HttpListenerRequest request)
    {
        response.Headers["Access-Control-Allow-Origin"] = Origin;
        response.Headers["Access-Control-Allow-Methods"] = "POST, OPTIONS";
        response.Headers["Access-Control-Allow-Headers"] = "Content-Type";
        response.Headers["Access-Control-Max-Age"] = "600";
        // The Private Network Access header is returned only when the preflight request asks for
        // it.
        if (string.Equals(request.Headers["Access-Control-Request-Private-Network"], "true",
            StringComparison.OrdinalIgnoreCase))
        {
            response.Headers["Access-Control-Allow-Private-Network"] = "true";
        }
    }

    private static async Task WriteJsonAsync(
        HttpListenerResponse response,
        int statusCode,
        object body,
        CancellationToken cancellationToken)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
        response.StatusCode = statusCode;
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes, cancellationToken);
        response.Close();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Cancelling before Close lets the loop treat the failed accept as a stop. Dispose does
        // not wait for the worker or for handlers that are still running.
        _stop.Cancel();
        _listener?.Close();
        _stop.Dispose();
    }

    private sealed record PrintRequest(string? Cell, string? Code);
}
