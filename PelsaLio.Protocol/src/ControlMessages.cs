namespace PelsaLio.Protocol;

// ── Agent ↔ signaling ────────────────────────────────────────────────────

public sealed record AgentHello(string Type, string DeviceId, string Secret, string Version);

/// <summary>
/// The default Type sets the discriminator, so callers can construct the message without naming it.
/// </summary>
public sealed record AgentWelcome(string Type = "agent.welcome");

/// <summary>
/// Unlike the agent hello, the operator identifies with a ticket rather than a device id and
/// secret.
/// </summary>
public sealed record OperatorHello(string Type, string Ticket, string Version);

// ── Session control (agent ↔ operator) ───────────────────────────────────

public sealed record SessionStart(
    string Type = "session.start",
    int FramesPerSecond = 10,
    int JpegQuality = 65);

/// <summary>
/// Carries only its type; no further fields are needed to stop a session.
/// </summary>
public sealed record SessionStop(string Type = "session.stop");

/// <summary>
/// Reports the current state of a session, with an optional message.
/// </summary>
public sealed record SessionStatus(string Type, string State, string? Message = null);

/// <summary>
/// Round-trip probe carrying the time it was sent, in Unix milliseconds.
/// </summary>
public sealed record SessionPing(string Type, long SentAtUnixMilliseconds);

/// <summary>
/// Echoes the ping's send time so the sender can compute the round trip.
/// </summary>
public sealed record SessionPong(string Type, long SentAtUnixMilliseconds);
