namespace PelsaLio.Agent;

/// <summary>
/// Tone is "cyan" or "red"; anything else shows amber.
/// </summary>
public sealed record AgentStatus(string Label, string Tone, string SessionLabel);
