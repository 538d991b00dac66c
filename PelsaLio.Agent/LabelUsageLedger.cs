using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelsaLio.Protocol;

namespace PelsaLio.Agent;

/// <summary>
/// The label counter kept in one JSON file: each printer's usage and the spooled jobs still
/// waiting for Windows to report them printed. Every change reads the file afresh, so windows
/// and programs that share it see each other's labels.
/// </summary>
public sealed class LabelUsageLedger(string path)
{
    private readonly object _gate = new();
    // Used only until the first write stores it, so one install keeps one source id.
    private readonly string _newSourceId = Guid.NewGuid().ToString("N");

    public event Action? Changed;

    /// <summary>SHA-256 of the Windows printer name: 64 hex digits, the same for the same name.</summary>
    public static string PrinterId(string printerName) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(printerName)));

    public LabelLedgerState Snapshot()
    {
        lock (_gate) return Read();
    }

    public void Track(string document, string printer, uint jobId) => Update(state => state with
    {
        Jobs = [.. state.Jobs.Where(j => j.Document != document), new TrackedLabelJob(document, printer, jobId)]
    });

    /// <summary>
    /// A confirmed job is added to its printer's Printed once and stays tracked, marked Counted,
    /// until it is released and forgotten; a job that left the queue unconfirmed adds to
    /// Unconfirmed (unless it was already counted) and is forgotten.
    /// </summary>
    public void Count(TrackedLabelJob job, bool confirmed) => Update(state =>
    {
        var tracked = state.Jobs.FirstOrDefault(j => j.Document == job.Document);
        if (tracked is null || (confirmed && tracked.Counted)) return state;
        var jobs = state.Jobs.Where(j => j != tracked).ToList();
        if (confirmed) jobs.Add(tracked with { Counted = true });
        if (tracked.Counted) return state with { Jobs = jobs };
        var id = PrinterId(tracked.Printer);
        var usage = state.Printers.FirstOrDefault(p => p.PrinterId == id)
            ?? new LabelPrinterUsage(id, tracked.Printer, 0);
        usage = confirmed ? usage with { Printed = usage.Printed + 1 } : usage with { Unconfirmed = usage.Unconfirmed + 1 };
        return new(state.SourceId, [.. state.Printers.Where(p => p.PrinterId != id), usage], jobs);
    });

    public void Forget(TrackedLabelJob job) =>
        Update(state => state with { Jobs = [.. state.Jobs.Where(j => j.Document != job.Document)] });

    private void Update(Func<LabelLedgerState, LabelLedgerState> change)
    {
        lock (_gate)
        {
            var state = Read();
            var changed = change(state);
            if (ReferenceEquals(changed, state)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // As in the settings store: a side file moved over the ledger, so a reader never sees
            // half of it.
            var temporaryPath = $"{path}.{Guid.NewGuid():N}.tmp";
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(changed, Wire.Json));
            File.Move(temporaryPath, path, true);
        }
        Changed?.Invoke();
    }

    private LabelLedgerState Read()
    {
        if (!File.Exists(path)) return new(_newSourceId, [], []);
        try
        {
            return JsonSerializer.Deserialize<LabelLedgerState>(File.ReadAllText(path), Wire.Json)
                is { SourceId: not null, Printers: not null, Jobs: not null } state
                ? state
                : throw new InvalidDataException("Файл счётчика этикеток пуст или неполон.");
        }
        catch (JsonException error)
        {
            throw new InvalidDataException("Файл счётчика этикеток повреждён.", error);
        }
    }
}
