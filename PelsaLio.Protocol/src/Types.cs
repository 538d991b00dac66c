namespace PelsaLio.Protocol;

public sealed record MouseInput(
    string Type,
    string Action,
    double X,
    double Y,
    string? Button = null,
    int Delta = 0);

public sealed record KeyboardInput(
    string Type,
    string Action,
    int VirtualKey,
    bool Extended = false);

public sealed record InstallerLaunch(string Type, string Path);

/// <summary>
/// ProcessId is optional; a status can be sent without a process.
/// </summary>
public sealed record InstallerStatus(
    string Type,
    string State,
    string Message,
    int? ProcessId = null);

public sealed record EnrollDeviceRequest(string Name);

public sealed record EnrollDeviceResponse(
    string DeviceId,
    string DeviceSecret,
    string Name);

/// <summary>
/// LastSeenAt is nullable, so a device can be listed without ever having been seen.
/// </summary>
public sealed record DeviceSummary(
    string DeviceId,
    string Name,
    bool Online,
    DateTimeOffset CreatedAt,
    DateTimeOffset? LastSeenAt);

/// <summary>
/// Carries a ticket with its expiry instant; DateTimeOffset keeps the offset, so System.Text.Json
/// writes it in ISO 8601 form.
/// </summary>
public sealed record TicketResponse(string Ticket, DateTimeOffset ExpiresAt);

/// <summary>
/// One relay audit record; RemoteAddress is null when the relay could not tell the caller's
/// address.
/// </summary>
public sealed record AuditEntry(
    DateTimeOffset Timestamp,
    string DeviceId,
    string Action,
    string? RemoteAddress);

/// <summary>
/// The body of every refused relay call; Message is shown to the user as it stands.
/// </summary>
public sealed record ApiError(string Message);
