/*
 * Immutable records carrying device status, today's shift roster, bulk agent update counts and
 * power event history; each compares by value and holds no logic.
 */
using System;
using System.Collections.Generic;

namespace PelsaLio.Protocol;

public sealed record IpeyeStatusResponse(
    string DeviceId,
    string State,
    bool Installed,
    bool Connected,
    string RecorderVersion,
    string StreamName,
    string Message,
    DateTimeOffset UpdatedAt);

// Shift = when an employee is scheduled to work today.
public sealed record OnShiftEmployee(
    string Name,
    string StartTime, // "09:30"
    string EndTime,   // "18:15"
    string Status);

public sealed record TodayShift(
    string Date, // "YYYY-MM-DD"
    IReadOnlyList<OnShiftEmployee> Employees);

public sealed record BulkAgentUpdateResponse(
    int Total,
    int Online,
    int Requested,
    int Offline);

public sealed record PowerEvent(
    string EventKey,
    string Kind,
    DateTimeOffset RecordedAt,
    int WindowsEventId);

/// <summary>
/// Status defaults to null, so an upload can be built from events alone.
/// </summary>
public sealed record PowerHistoryUpload(
    PowerEvent[] Events,
    string? Status = null);

/// <summary>
/// LastSyncAt is nullable, so a response may carry no sync time.
/// </summary>
public sealed record PowerHistoryResponse(
    PowerEvent[] Events,
    DateTimeOffset? LastSyncAt,
    string Status);
