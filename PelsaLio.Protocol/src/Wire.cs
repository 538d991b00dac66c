using System;
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelsaLio.Protocol;

/// <summary>
/// Shared settings for the control and data channels: the protocol version,
/// size limits for control messages and frames, and the JSON options used
/// to serialize control messages.
///
/// Frames use the binary layout defined by <see cref="FramePacket"/>.
/// </summary>
public static class Wire
{
    /// <summary>
    /// Upper bound, in bytes, for one serialized control message (64 KiB).
    /// </summary>
    public const int MaxControlMessageBytes = 65536;

    /// <summary>
    /// Upper bound, in bytes, for one frame packet (12 MiB, i.e. 12 × 1024 × 1024).
    /// </summary>
    public const int MaxFrameBytes = 12582912;

    /// <summary>Protocol version string exchanged in the hello messages.</summary>
    public const string Version = "1";

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading; null properties are
    /// left out when writing.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Json);
}
