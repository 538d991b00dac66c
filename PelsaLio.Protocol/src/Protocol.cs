using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelsaLio.Protocol;

public sealed record AgentRelease(
    string Version,
    string FileName,
    string Sha256,
    long Size,
    string? Signature = null);

public static class AgentReleaseSigning
{
    public static byte[] SignedPayload(AgentRelease release) =>
        Encoding.UTF8.GetBytes(string.Join(
            ':',
            "pelsalio-agent-release",
            "v1",
            release.Version,
            release.FileName,
            (release.Sha256 ?? "").ToLowerInvariant(),
            release.Size.ToString(System.Globalization.CultureInfo.InvariantCulture)));

    public static bool Verify(AgentRelease release, string? pinnedPublicKeyBase64, bool requireSignature = false)
    {
        // With no pinned key, any release passes unless a signature is required. Once a key is
        // pinned, an unsigned release always fails.
        if (string.IsNullOrWhiteSpace(pinnedPublicKeyBase64)) return !requireSignature;
        if (string.IsNullOrWhiteSpace(release.Signature)) return false;
        byte[] publicKey, signature;
        try
        {
            publicKey = Convert.FromBase64String(pinnedPublicKeyBase64.Trim());
            signature = Convert.FromBase64String(release.Signature.Trim());
        }
        catch (FormatException) { return false; }
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(publicKey, out var read);
            // The whole buffer must be one SubjectPublicKeyInfo for a P-256 key. Trailing bytes or
            // any other curve make verification fail.
            if (read != publicKey.Length ||
                ecdsa.KeySize != 256 ||
                ecdsa.ExportParameters(false).Curve.Oid.Value != ECCurve.NamedCurves.nistP256.Oid.Value)
                return false;
            return ecdsa.VerifyData(SignedPayload(release), signature, HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (CryptographicException) { return false; }
    }
}

public static class AgentUpdatePolicy
{
    public const string ManifestName = "agent-release.json";
    public const string ExecutableName = "PelsaLio-Agent-win-x64.exe";
    public const long MaximumBytes = 512L * 1024 * 1024;

    private static string? Metadata(string name) => typeof(AgentUpdatePolicy).Assembly
        .GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>()
        .FirstOrDefault(attribute => attribute.Key == name)?.Value;
    public static string PublisherPublicKeyBase64 { get; } =
        Metadata("PelsaLioPublisherPublicKey") ?? "";
    public static bool RequireSignedRelease { get; } =
        Metadata("PelsaLioRequireSignedAgentRelease") == "true";

    public static Version Validate(AgentRelease release)
    {
        // Version.Build is -1 when the version has only two parts, so "1.2" is rejected and at
        // least three parts are needed.
        if (!Version.TryParse(release.Version, out var version) ||
            version.Major < 0 || version.Build < 0 ||
            release.FileName != ExecutableName ||
            release.Size < 64 || release.Size > MaximumBytes ||
            release.Sha256 is not { Length: 64 } ||
            !release.Sha256.All(Uri.IsHexDigit))
            throw new InvalidDataException("Сервер вернул некорректные сведения об обновлении.");
        return version;
    }

    public static Uri DownloadBase(string relay)
    {
        if (!Uri.TryCreate(relay, UriKind.Absolute, out var root) ||
            root.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(root.UserInfo) ||
            !string.IsNullOrEmpty(root.Query) || !string.IsNullOrEmpty(root.Fragment) ||
            root.AbsolutePath != "/")
            throw new InvalidDataException("Обновления разрешены только с HTTPS-сервера PelsaLio без дополнительных путей.");
        return new Uri(root, "/downloads/");
    }
}

public sealed record UpdateChunk(string Sha256, int Size);
public sealed record ChunkManifest(int Format, string Sha256, long Size, UpdateChunk[] Chunks);

public static class ChunkedUpdate
{
    public const int Minimum = 256 * 1024;
    public const int Maximum = 4 * 1024 * 1024;
    private const uint Mask = 1024 * 1024 - 1;

    private static readonly uint[] Gear = MakeGear();
    private static uint[] MakeGear()
    {
        var values = new uint[256];
        // The fixed seed and xorshift steps must stay the same, or installed and published files
        // would be cut at different points and no chunk would be reused.
        uint x = 0x12345678;
        for (var i = 0; i < values.Length; i++)
        {
            x ^= x << 13; x ^= x >> 17; x ^= x << 5;
            values[i] = x;
        }
        return values;
    }

    public static IEnumerable<(long Offset, byte[] Bytes)> Split(Stream stream,
        CancellationToken token = default)
    {
        var input = new byte[128 * 1024];
        var chunk = new byte[Maximum];
        var used = 0;
        long offset = 0;
        uint hash = 0;
        int count;
        while ((count = stream.Read(input, 0, input.Length)) > 0)
        {
            token.ThrowIfCancellationRequested();
            for (var i = 0; i < count; i++)
            {
                var value = input[i];
                chunk[used++] = value;
                // The shift-left gear hash drops older bytes out of the high bits, so the low 20
                // bits depend on about the last 20 bytes only.
                hash = (hash << 1) + Gear[value];
                // A cut needs at least Minimum bytes, then either the low 20 bits of the rolling
                // hash are zero or the buffer has reached Maximum. Cuts depend on content, so an
                // insertion early in the file shifts only nearby chunk boundaries and later chunks
                // still match the installed copy.
                if (used >= Minimum && ((hash & Mask) == 0 || used >= Maximum))
                {
                    yield return (offset, chunk[..used]);
                    offset += used; used = 0; hash = 0;
                }
            }
        }
        if (used > 0) yield return (offset, chunk[..used]);
    }

    private static bool ValidHash(string hash) => hash is { Length: 64 } &&
        hash.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    private static string Hash(byte[] bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    public static void Validate(ChunkManifest manifest, string expectedHash, long expectedSize)
    {
        if (manifest.Format != 1 || !ValidHash(manifest.Sha256) ||
            manifest.Sha256 != expectedHash || manifest.Size != expectedSize ||
            manifest.Size is < 1 or > AgentUpdatePolicy.MaximumBytes ||
            manifest.Chunks is not { Length: > 0 and <= 4096 })
            throw new InvalidDataException("Invalid chunk manifest");
        long total = 0;
        for (var i = 0; i < manifest.Chunks.Length; i++)
        {
            var chunk = manifest.Chunks[i];
            if (chunk is null || !ValidHash(chunk.Sha256) || chunk.Size is < 1 or > Maximum ||
                (i < manifest.Chunks.Length - 1 && chunk.Size < Minimum))
                throw new InvalidDataException("Invalid update chunk");
            total += chunk.Size;
        }
        // The chunk sizes must add up to the release size, so the final check in TryDownloadAsync
        // only has to confirm the hash.
        if (total != expectedSize) throw new InvalidDataException("Chunk sizes do not match release");
    }

    private static async Task<byte[]> ReadBoundedAsync(HttpContent content, int limit, CancellationToken token)
    {
        // Content-Length is checked first to reject a large response before reading it. The loop
        // still counts bytes, because the header can be missing or wrong.
        if (content.Headers.ContentLength > limit) throw new InvalidDataException("Oversized update response");
        await using var input = await content.ReadAsStreamAsync(token);
        using var output = new MemoryStream();
        var buffer = new byte[81920];
        int count;
        while ((count = await input.ReadAsync(buffer, token)) != 0)
        {
            if (output.Length + count > limit) throw new InvalidDataException("Oversized update response");
            output.Write(buffer, 0, count);
        }
        return output.ToArray();
    }

    public static async Task<bool> TryDownloadAsync(HttpClient client, Uri root, string? installed, string target,
        string expectedHash, long expectedSize, IProgress<string>? progress, CancellationToken token)
    {
        // Chunk hashes are compared as lower-case hex, so the expected hash is lowered before
        // ValidHash and the URL are built.
        expectedHash = expectedHash.ToLowerInvariant();
        if (!ValidHash(expectedHash) || expectedSize is < 1 or > AgentUpdatePolicy.MaximumBytes ||
            root.Scheme != Uri.UriSchemeHttps || root.UserInfo.Length != 0 ||
            root.Query.Length != 0 || root.Fragment.Length != 0 || !root.AbsolutePath.EndsWith('/'))
            throw new InvalidDataException("Invalid update origin or release");
        using var response = await client.GetAsync(new Uri(root, "chunks/" + expectedHash + ".json"),
            HttpCompletionOption.ResponseHeadersRead, token);
        // A 404 means the server has no chunk manifest, and the caller can fall back to another
        // download. Any other status other than 200 is an error.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return false;
        if (response.StatusCode != System.Net.HttpStatusCode.OK)
            throw new HttpRequestException("Cannot retrieve update chunks");
        var bytes = await ReadBoundedAsync(response.Content, 512 * 1024, token);
        var manifest = JsonSerializer.Deserialize<ChunkManifest>(bytes) ??
            throw new InvalidDataException("Empty chunk manifest");
        Validate(manifest, expectedHash, expectedSize);

        progress?.Report("Сравниваем установленную версию с обновлением…");
        using var local = installed is not null && File.Exists(installed) ? File.OpenRead(installed) : null;
        var index = await Task.Run(() =>
        {
            var built = new Dictionary<string, (long Offset, int Size)>();
            // Installed files over 512 MB are not indexed, so every chunk is downloaded.
            if (local is not null && local.Length <= AgentUpdatePolicy.MaximumBytes)
                foreach (var existing in Split(local, token))
                    built.TryAdd(Hash(existing.Bytes), (existing.Offset, existing.Bytes.Length));
            return built;
        }, token);
        var created = false;
        try
        {
            // CreateNew fails if target already exists, so an existing file is never overwritten.
            // The delete below runs only for a file this call created.
            await using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 128 * 1024, true);
            created = true;
            long done = 0, downloaded = 0;
            using var wholeHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            foreach (var part in manifest.Chunks)
            {
                token.ThrowIfCancellationRequested();
                byte[]? reused = null;
                if (local is not null && index.TryGetValue(part.Sha256, out var previous) && previous.Size == part.Size)
                {
                    local.Position = previous.Offset;
                    reused = new byte[previous.Size];
                    await local.ReadExactlyAsync(reused, token);
                    // The installed file can change between indexing and this read, so the hash is
                    // checked again before the bytes are reused. On a mismatch the chunk is
                    // downloaded instead.
                    if (Hash(reused) != part.Sha256) reused = null;
                }
                if (reused is null)
                {
                    using var partResponse = await client.GetAsync(new Uri(root, "chunks/" + part.Sha256 + ".bin"),
                        HttpCompletionOption.ResponseHeadersRead, token);
                    if (partResponse.StatusCode != System.Net.HttpStatusCode.OK)
                        throw new HttpRequestException("Cannot retrieve update chunk");
                    var downloadedBytes = await ReadBoundedAsync(partResponse.Content, part.Size, token);
                    if (downloadedBytes.Length != part.Size || Hash(downloadedBytes) != part.Sha256)
                        throw new InvalidDataException("Update chunk integrity check failed");
                    downloaded += downloadedBytes.Length;
                    wholeHash.AppendData(downloadedBytes);
                    await output.WriteAsync(downloadedBytes, token);
                    reused = downloadedBytes;
                }
                else
                {
                    wholeHash.AppendData(reused);
                    await output.WriteAsync(reused, token);
                }
                done += reused.Length;
                // The percentage uses integer maths. For example, 3 MB done of a 10 MB release
                // shows 30%.
                progress?.Report($"Обновление {done * 100 / expectedSize}% · загружено {downloaded / 1024 / 1024} МБ, использовано с компьютера {(done - downloaded) / 1024 / 1024} МБ");
            }
            // The whole-file hash is compared in fixed time. Passing chunk checks does not prove
            // the chunks came in the right order.
            if (done != expectedSize || !CryptographicOperations.FixedTimeEquals(
                wholeHash.GetHashAndReset(), Convert.FromHexString(expectedHash)))
                throw new InvalidDataException("Complete update integrity check failed");
            await output.FlushAsync(token);
        }
        catch
        {
            // Any failure, including cancellation, removes the partial file so no half-written
            // executable is left behind.
            if (created) File.Delete(target);
            throw;
        }
        return true;
    }
}

public static class ControlEnvelope
{
    public static bool TryReadType(byte[] payload, out string? type)
    {
        type = null;
        // Payloads over 64 KB are rejected before parsing. MaxDepth 16 limits nesting, and both
        // limits bound the work spent on each message.
        if (payload.Length > Wire.MaxControlMessageBytes) return false;
        try
        {
            using var document = JsonDocument.Parse(payload, new JsonDocumentOptions { MaxDepth = 16 });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !HasUniqueProperties(root) ||
                !root.TryGetProperty("type", out var typeElement) ||
                typeElement.ValueKind != JsonValueKind.String) return false;
            var value = typeElement.GetString();
            // A type must be 1–64 characters of lower-case letters, digits, '-' or '.'.
            if (string.IsNullOrEmpty(value) || value.Length > 64 ||
                value.Any(c => c is not (>= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '.')))
                return false;
            type = value;
            return true;
        }
        catch (JsonException) { return false; }
    }

    private static bool HasUniqueProperties(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            // Names are compared ignoring case, so {"type":1,"Type":2} is rejected as a duplicate.
            // This leaves no doubt over which key a case-insensitive reader would pick.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in element.EnumerateObject())
                if (!names.Add(property.Name) || !HasUniqueProperties(property.Value)) return false;
        }
        else if (element.ValueKind == JsonValueKind.Array)
            foreach (var item in element.EnumerateArray())
                if (!HasUniqueProperties(item)) return false;
        return true;
    }
}
