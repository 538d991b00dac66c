/*
 * Posts this agent's label-printing state to a relay endpoint until cancelled, waiting 15 seconds
 * between rounds, and reads a bounded control response. The state sent covers printing or test
 * pages being on, the printer name, the current failure and the last applied remote command id. A
 * new command is acted on only while it is valid and unexpired and a printer is set. Installed
 * printers are then enumerated through a shared task, and on the dispatcher thread printing is
 * either enabled or a printer_unavailable failure is recorded. Storing the command id in the
 * settings is what keeps a command from being applied twice.
 */
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows.Threading;
using PelsaLio.Protocol;

namespace PelsaLio.Agent;

public static class LabelControlReporter
{
    // One printer enumeration serves all concurrent commands and is restarted once it has completed.
    static readonly object PrinterLookupGate = new();
    /// <summary>
    /// Null until the first lookup, and replaced once completed, so a finished or faulted
    /// enumeration is never reused by a later poll.
    /// </summary>
    static Task<IReadOnlyList<string>>? _printerLookup;

    static Task<IReadOnlyList<string>> PrinterLookup()
    {
        lock (PrinterLookupGate)
        {
            // Example: two commands arriving while one enumeration runs both await that same task,
            // while a command after it completes starts a new one.
            if (_printerLookup is null || _printerLookup.IsCompleted)
                _printerLookup = Task.Run(ThermalLabelPrinter.InstalledPrinters);
            return _printerLookup;
        }
    }

    public static async Task RunAsync(AgentConfiguration configuration, LabelPrintingAutomation printing, Dispatcher dispatcher, CancellationToken ct)
    {
        // With redirects off, a 3xx response is returned as is and fails EnsureSuccessStatusCode
        // below.
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            BaseAddress = new Uri("https://relay.service.example/"),
            Timeout = TimeSpan.FromSeconds(10)
        };
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", configuration.DeviceSecret);
        while (!ct.IsCancellationRequested)
        {
            // The listed exception types end only the current round, which then waits and retries,
            // while any other type leaves RunAsync.
            try
            {
                var settings = printing.Settings;
                var failure = LabelPrintingHealth.Current;
                var report = new LabelControlReport(
                    settings.Enabled || settings.TestPagePrintEnabled,
                    settings.PrinterName,
                    failure?.Id,
                    failure?.Code,
                    settings.AppliedRemoteCommandId);
                using var response = await client.PostAsJsonAsync(
                    $"api/v1/agent/{Uri.EscapeDataString(configuration.DeviceId)}/label-printing",
                    report, Wire.Json, ct);
                response.EnsureSuccessStatusCode();
                await using var responseStream = await response.Content.ReadAsStreamAsync(ct);
                var control = JsonSerializer.Deserialize<LabelControlState>(
                    await WallpaperPolicy.ReadBoundedAsync(responseStream, 4096, ct), Wire.Json);
                var command = control?.Command;
                // Accepts only an id in 32-hex-digit "N" form, an expiry in the future but at most
                // three minutes away, and an id not already applied. Example: an expiry five
                // minutes ahead is ignored on every poll until it falls inside the window.
                if (command is not null &&
                    Guid.TryParseExact(command.Id, "N", out _) &&
                    command.ExpiresAt > DateTimeOffset.UtcNow &&
                    command.ExpiresAt <= DateTimeOffset.UtcNow.AddMinutes(3) &&
                    command.Id != settings.AppliedRemoteCommandId)
                {
                    // The expiry is a hard service-contract deadline, not an aspirational poll interval.
                    // Queueing beyond it is invalid and could turn a stale enable into a new decision.
                    var expectedPrinter = settings.PrinterName;
                    var remaining = command.ExpiresAt - DateTimeOffset.UtcNow;
                    if (!string.IsNullOrWhiteSpace(expectedPrinter) && remaining > TimeSpan.Zero)
                    {
                        // The timeout bounds only enumeration. A late snapshot is discarded and
                        // the same command is retried on the next 15-second poll.
                        var printers = await PrinterLookup().WaitAsync(remaining, ct);
                        // Unwrap makes this await cover the async lambda through ApplyAsync, not
                        // just its start on the dispatcher.
                        await dispatcher.InvokeAsync(async () =>
                        {
                            // Settings are read again because they may have changed during
                            // enumeration, and the command is dropped if cancelled, expired,
                            // pointed at another printer, or already applied.
                            var current = printing.Settings;
                            if (ct.IsCancellationRequested || command.ExpiresAt <= DateTimeOffset.UtcNow ||
                                !string.Equals(current.PrinterName, expectedPrinter, StringComparison.Ordinal) ||
                                current.AppliedRemoteCommandId == command.Id)
                                return;
                            if (!printers.Contains(current.PrinterName))
                            {
                                LabelPrintingHealth.Failed(current.PrinterName, "printer_unavailable");
                                return;
                            }
                            // The copy enables printing, disables test pages and records the
                            // command id, which the next report sends back.
                            await printing.ApplyAsync(current with
                            {
                                Enabled = true,
                                TestPagePrintEnabled = false,
                                AppliedRemoteCommandId = command.Id
                            });
                        }).Task.Unwrap();
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception exception) when (
                exception is HttpRequestException or IOException or UnauthorizedAccessException or
                TaskCanceledException or TimeoutException or JsonException or InvalidDataException or
                Win32Exception or InvalidOperationException)
            {
            }
            // A cancellation during this wait throws out of RunAsync rather than returning as the
            // in-loop catch does.
            await Task.Delay(TimeSpan.FromSeconds(15), ct);
        }
    }
}
