using System;
using System.Text.Json.Serialization;

namespace PelsaLio.Protocol;

/// <summary>
/// An update request for the agent. No client-supplied URL, version, or artifact identity exists.
/// </summary>
public sealed record AgentUpdateRequest(string Type = "agent.update");
