using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace PelsaLio.Protocol;

/// <summary>
/// The connected agent's local label control.
/// </summary>
public sealed record LabelControlReport(
    bool Enabled,
    string PrinterName,
    string? ErrorId = null,
    string? ErrorCode = null,
    string? AppliedCommandId = null);

/// <summary>
/// A short-lived command to enable the local label printer.
/// </summary>
public sealed record LabelEnableCommand(string Id, DateTimeOffset ExpiresAt);

/// <summary>
/// The last reported label control state with an optional pending command.
/// </summary>
public sealed record LabelControlState(LabelControlReport Report, DateTimeOffset ReportedAt, LabelEnableCommand? Command = null);

/// <summary>
/// Rules a label control report must meet before it is accepted.
/// </summary>
public static class LabelControlPolicy
{
    public static bool Valid(LabelControlReport report)
    {
        // An error id and an error code come together or not at all; the only codes allowed are
        // print_failed and printer_unavailable.
        return report is not null
            && report.PrinterName is { Length: <= 200 } && !report.PrinterName.Any(char.IsControl)
            && (report.ErrorId is null || Guid.TryParseExact(report.ErrorId, "N", out _))
            && (report.AppliedCommandId is null || Guid.TryParseExact(report.AppliedCommandId, "N", out _))
            && (report.ErrorId is null && report.ErrorCode is null
                || report.ErrorId is not null && report.ErrorCode is "print_failed" or "printer_unavailable");
    }
}
