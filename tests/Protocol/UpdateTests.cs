using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using PelsaLio.Protocol;

namespace PelsaLio.Tests.Protocol;

public sealed class UpdateTests : IDisposable
{
    private static readonly Uri Root = new("https://updates.example/downloads/");
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own folder, deleted in Dispose.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("pelsalio-update-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Lower-case hex; TryDownload below is given the upper-case form and still accepts it.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    private static byte[] Random(int seed, int length)
    {
        var bytes = new byte[length];
        // A fixed seed makes the content the same on every run.
        new Random(seed).NextBytes(bytes);
        return bytes;
    }

    private static string[] ChunkHashes(byte[] bytes)
        => [.. ChunkedUpdate.Split(new MemoryStream(bytes)).Select(chunk => Hash(chunk.Bytes))];

    /// <summary>Serves the release's manifest and chunks by path and notes every chunk fetched.</summary>
    private sealed class UpdateServer : HttpMessageHandler
    {
        public Dictionary<string, byte[]> Files { get; } = [];
        public List<string> Fetched { get; } = [];

        public void Publish(byte[] release)
        {
            var chunks = ChunkedUpdate.Split(new MemoryStream(release)).Select(c => c.Bytes).ToArray();
            foreach (var chunk in chunks) Files[$"/downloads/chunks/{Hash(chunk)}.bin"] = chunk;
            // The manifest is stored under the whole release's hash and each chunk under its own
            // hash.
            Files[$"/downloads/chunks/{Hash(release)}.json"] = JsonSerializer.SerializeToUtf8Bytes(new ChunkManifest(
                1, Hash(release), release.Length, [.. chunks.Select(c => new UpdateChunk(Hash(c), c.Length))]));
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            var path = request.RequestUri!.AbsolutePath;
            // Only chunk fetches are recorded, so the manifest request doesn't count.
            if (path.EndsWith(".bin")) Fetched.Add(path);
            return Task.FromResult(Files.TryGetValue(path, out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }

    [Fact]
    public void VerifyAcceptsAReleaseSignedWithThePinnedP256Key()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var release = new AgentRelease("1.2.3", AgentUpdatePolicy.ExecutableName, new string('A', 64), 4096);
        var signed = release with { Signature = Sign(key, release) };

        Assert.True(AgentReleaseSigning.Verify(signed, Convert.ToBase64String(key.ExportSubjectPublicKeyInfo())));
    }

    private static string Sign(ECDsa key, AgentRelease release) => Convert.ToBase64String(key.SignData(
        AgentReleaseSigning.SignedPayload(release), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));

    [Fact]
    public void VerifyRefusesChangedUnsignedOrForeignCurveReleases()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var p384 = ECDsa.Create(ECCurve.NamedCurves.nistP384);
        var release = new AgentRelease("1.2.3", AgentUpdatePolicy.ExecutableName, new string('a', 64), 4096);
        var pinned = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());

        // Size is part of the signed payload, so changing it after signing breaks the signature.
        Assert.False(AgentReleaseSigning.Verify(release with { Signature = Sign(key, release), Size = 4097 }, pinned));
        // With a pinned key, an unsigned release is refused.
        Assert.False(AgentReleaseSigning.Verify(release, pinned));
        Assert.False(AgentReleaseSigning.Verify(release with { Signature = "not base64!" }, pinned));
        // A P-384 signature is refused even when its own key is the pinned one; only P-256 counts.
        Assert.False(AgentReleaseSigning.Verify(release with { Signature = Sign(p384, release) },
            Convert.ToBase64String(p384.ExportSubjectPublicKeyInfo())));
        // With no pinned key only a required signature refuses.
        Assert.True(AgentReleaseSigning.Verify(release, null));
        // A blank pinned key counts as no key, so requiring a signature refuses.
        Assert.False(AgentReleaseSigning.Verify(release, " ", requireSignature: true));
    }

    [Fact]
    public void ValidateReturnsTheReleaseVersion()
        => Assert.Equal(new Version(1, 2, 3), AgentUpdatePolicy.Validate(
            new("1.2.3", AgentUpdatePolicy.ExecutableName, new string('F', 64), 64)));

    /// <summary>
    /// Cases: two-part version, wrong file name, size 63 (64 passes), size 512 MiB + 1, 63 hex
    /// digits, and a non-hex digit.
    /// </summary>
    [Theory]
    [InlineData("1.2", null, 64, 64, 'a')]
    [InlineData("1.2.3", "PelsaLio.exe", 64, 64, 'a')]
    [InlineData("1.2.3", null, 63, 64, 'a')]
    [InlineData("1.2.3", null, 536_870_913, 64, 'a')]
    [InlineData("1.2.3", null, 64, 63, 'a')]
    [InlineData("1.2.3", null, 64, 64, 'g')]
    public void ValidateRefusesABadRelease(string version, string? fileName, long size, int hashLength, char hashDigit)
        => Assert.Throws<InvalidDataException>(() => AgentUpdatePolicy.Validate(
            new(version, fileName ?? AgentUpdatePolicy.ExecutableName, new string(hashDigit, hashLength), size)));

    [Fact]
    public void DownloadBaseIsTheRelaysDownloadsFolder()
        => Assert.Equal("https://relay.example/downloads/", AgentUpdatePolicy.DownloadBase("https://relay.example").AbsoluteUri);

    /// <summary>
    /// Cases: plain http, user info, query, fragment, a path and no scheme.
    /// </summary>
    [Theory]
    [InlineData("http://relay.example")]
    [InlineData("https://user@relay.example")]
    [InlineData("https://relay.example/?a=1")]
    [InlineData("https://relay.example/#a")]
    [InlineData("https://relay.example/pelsa")]
    [InlineData("relay.example")]
    public void DownloadBaseRefusesAnythingButAPlainHttpsRoot(string relay)
        => Assert.Throws<InvalidDataException>(() => AgentUpdatePolicy.DownloadBase(relay));

    [Fact]
    public void SplitCutsByContent()
    {
        var original = Random(1, 6 * 1024 * 1024);
        // 100 bytes are inserted at offset 1000, inside the first chunk, so later cut points fall
        // on the same content.
        var edited = original[..1000].Concat(Random(2, 100)).Concat(original[1000..]).ToArray();

        var before = ChunkHashes(original);
        var after = ChunkHashes(edited);

        Assert.True(before.Length > 2);
        Assert.NotEqual(before[0], after[0]);
        Assert.Equal(before[1..], after[1..]);
        // Content with no cut point is cut at the maximum.
        Assert.Equal(new[] { ChunkedUpdate.Maximum, ChunkedUpdate.Maximum, 1 },
            ChunkedUpdate.Split(new MemoryStream(new byte[2 * ChunkedUpdate.Maximum + 1])).Select(c => c.Bytes.Length));
    }

    [Theory]
    [InlineData("format")]
    [InlineData("hash")]
    [InlineData("size")]
    [InlineData("no chunks")]
    [InlineData("chunk hash")]
    [InlineData("small chunk")]
    [InlineData("big chunk")]
    [InlineData("sum")]
    public void ValidateRefusesABadManifest(string fault)
    {
        const int size = ChunkedUpdate.Minimum + 10;
        var hash = new string('a', 64);
        // Only the last chunk may be under Minimum, and chunk sizes must sum to the manifest size
        // (Minimum + 10).
        var good = new ChunkManifest(1, hash, size, [new(hash, ChunkedUpdate.Minimum), new(hash, 10)]);
        var manifest = fault switch
        {
            "format" => good with { Format = 2 },
            "hash" => good with { Sha256 = new string('b', 64) },
            "size" => good with { Size = size + 1 },
            "no chunks" => good with { Chunks = [] },
            "chunk hash" => good with { Chunks = [new(hash.ToUpperInvariant(), ChunkedUpdate.Minimum), new(hash, 10)] },
            "small chunk" => good with { Chunks = [new(hash, 10), new(hash, ChunkedUpdate.Minimum)] },
            "big chunk" => good with { Chunks = [new(hash, ChunkedUpdate.Maximum + 1)] },
            _ => good with { Chunks = [new(hash, ChunkedUpdate.Minimum), new(hash, 11)] },
        };

        Assert.Throws<InvalidDataException>(() => ChunkedUpdate.Validate(manifest, hash, size));
    }

    [Fact]
    public async Task TryDownloadReusesInstalledChunksAndFetchesOnlyChangedOnes()
    {
        var installed = Random(1, 3 * 1024 * 1024);
        // The release is the installed file with 100 bytes inserted, so only its first chunk is
        // new.
        var release = installed[..1000].Concat(Random(2, 100)).Concat(installed[1000..]).ToArray();
        var server = new UpdateServer();
        server.Publish(release);
        var installedPath = Path.Combine(_folder, "installed.exe");
        var target = Path.Combine(_folder, "new.exe");
        await File.WriteAllBytesAsync(installedPath, installed);

        Assert.True(await ChunkedUpdate.TryDownloadAsync(new HttpClient(server), Root, installedPath, target,
            Hash(release).ToUpperInvariant(), release.Length, null, default));

        Assert.Equal(release, await File.ReadAllBytesAsync(target));
        // Every other chunk is taken from the installed file, so exactly one chunk is fetched.
        Assert.Equal(new[] { $"/downloads/chunks/{ChunkHashes(release)[0]}.bin" }, server.Fetched);
    }

    [Fact]
    public async Task TryDownloadReturnsFalseWhenTheServerHasNoManifest()
    {
        var target = Path.Combine(_folder, "new.exe");

        // No installed file is given, and a missing manifest yields false rather than an
        // exception.
        Assert.False(await ChunkedUpdate.TryDownloadAsync(new HttpClient(new UpdateServer()), Root, null, target,
            new string('a', 64), 100, null, default));
        Assert.False(File.Exists(target));
    }

    [Fact]
    public async Task TryDownloadThrowsOnABadChunkAndLeavesNoPartialFile()
    {
        // Maximum + 1000 bytes guarantees at least two chunks.
        var release = Random(3, ChunkedUpdate.Maximum + 1000);
        var server = new UpdateServer();
        server.Publish(release);
        // Flipping one bit makes that chunk's hash mismatch its name.
        server.Files[server.Files.Keys.Last(path => path.EndsWith(".bin"))][0] ^= 1;
        var target = Path.Combine(_folder, "new.exe");

        await Assert.ThrowsAsync<InvalidDataException>(() => ChunkedUpdate.TryDownloadAsync(new HttpClient(server), Root,
            null, target, Hash(release), release.Length, null, default));
        // The failed download leaves no partial file at the target.
        Assert.False(File.Exists(target));
    }

    /// <summary>
    /// Cases: an http root, a root without a trailing slash and a 63-digit hash.
    /// </summary>
    [Theory]
    [InlineData("http://updates.example/downloads/", 64)]
    [InlineData("https://updates.example/downloads", 64)]
    [InlineData("https://updates.example/downloads/", 63)]
    public async Task TryDownloadRefusesABadOriginOrRelease(string root, int hashLength)
        => await Assert.ThrowsAsync<InvalidDataException>(() => ChunkedUpdate.TryDownloadAsync(new HttpClient(new UpdateServer()),
            new Uri(root), null, Path.Combine(_folder, "new.exe"), new string('a', hashLength), 100, null, default));
}
