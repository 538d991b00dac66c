using System;
using System.Buffers.Binary;

namespace PelsaLio.Protocol;

/// <summary>
/// A frame is a single binary message with a 12-byte little-endian header
/// (width, height, sequence) followed by the raw JPEG payload.
/// </summary>
public static class FramePacket
{
    public const int HeaderSize = 12;

    /// <summary>
    /// Example: a 1000-byte JPEG yields a 1012-byte array, with width at offsets 0–3, height at 4–7
    /// and sequence at 8–11.
    /// </summary>
    public static byte[] Create(int width, int height, int sequence, ReadOnlySpan<byte> jpeg)
    {
        var packet = new byte[HeaderSize + jpeg.Length];
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(0, 4), width);
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(4, 4), height);
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(8, 4), sequence);
        jpeg.CopyTo(packet.AsSpan(HeaderSize));
        return packet;
    }

    public static bool TryRead(ReadOnlySpan<byte> packet, out int width, out int height, out int sequence, out ReadOnlySpan<byte> jpeg)
    {
        // Out parameters must be assigned before any early return.
        width = height = sequence = 0;
        jpeg = default;
        // A packet of exactly 12 bytes has a header but no image, so it is rejected.
        if (packet.Length <= HeaderSize) return false;

        width = BinaryPrimitives.ReadInt32LittleEndian(packet[..4]);
        height = BinaryPrimitives.ReadInt32LittleEndian(packet[4..8]);
        sequence = BinaryPrimitives.ReadInt32LittleEndian(packet[8..12]);
        jpeg = packet[HeaderSize..];
        // The returned span is a slice of the input and shares its memory.
        return width > 0 && height > 0 && jpeg.Length > 0;
    }
}
