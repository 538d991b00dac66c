/*
 * Immutable records for a tracked print job, whose Counted flag defaults to false, and a
 * per-source ledger snapshot.
 */
using PelsaLio.Protocol;

namespace PelsaLio.Agent;

public sealed record TrackedLabelJob(
    string Document,
    string Printer,
    uint JobId,
    bool Counted = false);

public sealed record LabelLedgerState(
    string SourceId,
    IReadOnlyList<LabelPrinterUsage> Printers,
    IReadOnlyList<TrackedLabelJob> Jobs);
