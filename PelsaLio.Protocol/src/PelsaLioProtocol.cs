/*
 * Defines immutable positional records for protocol messages; each starts with a Type string, and
 * only the privacy screen command gives it a default value.
 */
namespace PelsaLio.Protocol;

public sealed record AgentUpdateStatus(
    string Type,
    string State);

public sealed record AgentNotice(
    string Type,
    string RequestId,
    string Title,
    string Message);

public sealed record AgentNoticeReceipt(
    string Type,
    string RequestId);

public sealed record FrameAcknowledgement(
    string Type,
    int Sequence);

public sealed record ChatMessage(
    string Type,
    string Text,
    string? Sender = null,
    string? Id = null,
    long SentAtUnixMilliseconds = 0);

/// <summary>
/// With no arguments, this yields an enabled command whose type is already set.
/// </summary>
public sealed record PrivacyScreenCommand(
    string Type = "session.privacy-screen",
    bool Enabled = true);

public sealed record IpeyeEnsureCommand(
    string Type,
    string RequestId,
    string? QrImageBase64,
    string PointName,
    string InstallerUrl,
    string InstallerSha256);
