/*
 * Checks wallpaper data exchanged by the protocol: revision ids, display modes, receipt state and
 * error pairings, JPEG structure and payload size. ValidJpeg walks the segment chain up to the
 * start of the scan. It requires exactly one baseline or progressive 8-bit frame header before
 * that point, with both dimensions inside MaxDimension. ReadBoundedAsync buffers a stream in
 * memory and fails as soon as more than the limit has arrived.
 */
using System.Buffers.Binary;

namespace PelsaLio.Protocol;

public sealed record WallpaperStatus(
    string Revision, string Sha256, int Bytes, string Mode, string State,
    DateTimeOffset UpdatedAt, DateTimeOffset? AppliedAt = null, string? Error = null);

public sealed record WallpaperReceipt(string Revision, string State, string? Error = null);

public static class WallpaperPolicy
{
    public const int MaxBytes = 8 * 1024 * 1024;
    public const int MaxDimension = 3840;

    public static bool ValidMode(string? mode) => mode is "fill" or "fit" or "stretch" or "center";

    /// <summary>
    /// A revision must be 32 hex digits with no hyphens ("N" format); null fails.
    /// </summary>
    public static bool ValidRevision(string? revision) => Guid.TryParseExact(revision, "N", out _);

    /// <summary>
    /// An applied receipt must have no error, and a failed receipt must name one of the three
    /// listed error codes.
    /// </summary>
    public static bool ValidReceipt(WallpaperReceipt receipt) => ValidRevision(receipt.Revision) && (
        receipt is { State: "applied", Error: null } || receipt is { State: "failed", Error:
        "invalid_image" or "windows_rejected" or "local_io" });

    public static bool ValidJpeg(ReadOnlySpan<byte> data)
    {
        if (data.Length is < 16 or > MaxBytes || data[0] != 0xff || data[1] != 0xd8 ||
            data[^2] != 0xff || data[^1] != 0xd9) return false;
        var at = 2;
        var frame = false;
        // Each pass reads 0xff, skips any fill bytes, reads a marker and its big-endian length
        // (which counts its own two bytes), then jumps past the segment. Running out of data
        // before a scan marker rejects the file.
        while (at + 4 <= data.Length)
        {
            if (data[at++] != 0xff) return false;
            while (at < data.Length && data[at] == 0xff) at++;
            if (at >= data.Length) return false;
            var marker = data[at++];
            if (marker == 0 || marker is 216 or 217 || marker is >= 208 and <= 215) return false;
            if (at + 2 > data.Length) return false;
            var length = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(at, 2));
            if (length < 2 || length > data.Length - at) return false;
            if (marker == 218) return frame && length >= 6;
            if (marker is >= 192 and <= 207 && marker is not 196 and not 200 and not 204)
            {
                // A length of at least 8 keeps the precision byte and both dimensions inside the
                // segment.
                if (frame || marker is not (192 or 194) || length < 8 || data[at + 2] != 8) return false;
                var height = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(at + 3, 2));
                var width = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(at + 5, 2));
                if (height is < 1 or > MaxDimension || width is < 1 or > MaxDimension) return false;
                frame = true;
            }
            at += length;
        }
        return false;
    }

    public static async Task<byte[]> ReadBoundedAsync(
        Stream stream, int maximum, CancellationToken cancellationToken)
    {
        await using var output = new MemoryStream();
        var buffer = new byte[64 * 1024];
        int read;
        // Each read requests at most maximum + 1 minus the bytes already held, so a single extra
        // byte exposes oversize input. For example, with maximum 10 and 10 bytes held, the read
        // asks for 1 byte.
        while ((read = await stream.ReadAsync(
                   buffer.AsMemory(0, Math.Min(buffer.Length, maximum + 1 - (int)output.Length)),
                   cancellationToken)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            if (output.Length > maximum) throw new InvalidDataException("Payload too large.");
        }
        return output.ToArray();
    }
}

public enum TechnicalWorkKind
{
    Computer,
    Programs,
    Cameras,
    Network,
    AccessRestriction,
    Diagnostics,
    Other
}

public static class ProductEndpoints
{
    public const string RelayUrl = "https://relay.remote-support.example";
}
