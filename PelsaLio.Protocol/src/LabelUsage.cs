/*
 * Turns cumulative per-printer print counts into 10,000-label cycles for display, and checks
 * uploaded usage reports and job status words before they are accepted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace PelsaLio.Protocol;

public sealed record LabelPrinterUsage(string PrinterId, string PrinterName, long Printed, int Unconfirmed = 0)
{
    /// <summary>
    /// Printed is cumulative; for example, 23456 gives Cycle 2, Used 3456 and Remaining 6544.
    /// </summary>
    [JsonIgnore] public long Cycle => Printed / 10000;
    [JsonIgnore] public int Used => (int)(Printed % 10000);
    [JsonIgnore] public int Remaining => 10000 - Used;
    [JsonIgnore] public string Display => $"{PrinterName}: напечатано {Used:N0} / 10 000 · остаток {Remaining:N0}" + (Unconfirmed > 0 ? $" · без подтверждения: {Unconfirmed}" : "");
}

/// <summary>An observation from one local install.</summary>
public sealed record LabelUsageUpload(string SourceId, IReadOnlyList<LabelPrinterUsage> Printers);

public sealed record LabelUsageSummary(IReadOnlyList<LabelPrinterUsage> Printers, DateTimeOffset? SyncedAt);

public static class LabelUsagePolicy
{
    public const int MaxBodyBytes = 32_768;

    public static bool Valid(LabelUsageUpload value)
    {
        // A null Printers list makes the lifted comparison false, so All and Select never see
        // null; ids must be 64 hex digits and unique ignoring case.
        return value is not null
            && Guid.TryParseExact(value.SourceId, "N", out _)
            && value.Printers?.Count <= 16
            && value.Printers.All(p => p is { PrinterId.Length: 64 }
                && p.PrinterId.All(Uri.IsHexDigit)
                && p.PrinterName is { Length: > 0 and <= 200 }
                && !p.PrinterName.Any(char.IsControl)
                && p.Printed is >= 0 and <= 1_000_000_000
                && p.Unconfirmed is >= 0 and <= 10000)
            && value.Printers.Select(p => p.PrinterId.ToUpperInvariant()).Distinct().Count() == value.Printers.Count;
    }

    /// <summary>
    /// Counts a job as printed only when bit 7 is set and no bit of mask 0x766 is.
    /// </summary>
    public static bool IsPrinted(uint status) => (status & (1u << 7)) != 0 && (status & 0x766) == 0;

    /// <summary>
    /// A second path accepts one named printer when both 0x3000 bits are set, no 0x77f bit is, and
    /// one of one page printed.
    /// </summary>
    public static bool IsConfirmed(string printer, uint status, uint totalPages, uint pagesPrinted)
        => IsPrinted(status)
        || (string.Equals(printer, "ZDesigner GK420d", StringComparison.OrdinalIgnoreCase)
            && (status & 0x3000) == 0x3000 && (status & 0x77f) == 0 && totalPages == 1 && pagesPrinted == 1);
}
