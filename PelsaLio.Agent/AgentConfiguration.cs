namespace PelsaLio.Agent;

/// <summary>
/// What enrolment leaves on this computer; AccessAllowed keeps a local pause across restarts.
/// </summary>
public sealed record AgentConfiguration(
    string RelayUrl,
    string DeviceId,
    string DeviceName,
    string DeviceSecret,
    bool AccessAllowed);
