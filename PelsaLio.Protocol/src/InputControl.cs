/*
 * Message records for remote input: a capabilities announcement, text and command requests tagged
 * with a sequence, receipts giving state and native error, and frame metadata.
 */
namespace PelsaLio.Protocol;

/// <summary>
/// Defaults advertise input protocol 2 with Unicode and clipboard on and UI automation off.
/// </summary>
public sealed record InputCapabilities(
    string Type = "session.capabilities",
    int InputProtocol = 2,
    bool Unicode = true,
    bool Clipboard = true,
    bool UiAutomation = false);

public sealed record TextInput(
    string Type,
    long Sequence,
    string Text,
    string Mode = "unicode");

public sealed record InputCommand(
    string Type,
    long Sequence,
    string Command = "release-all");

public sealed record InputReceipt(
    string Type,
    long Sequence,
    string State,
    int NativeError = 0);

public sealed record FrameMetadata(
    string Type,
    int Sequence,
    long AppliedInputSequence,
    long CapturedAtUnixMilliseconds);
