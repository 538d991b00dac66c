/*
 * Looks for a newer signed agent release on a relay and downloads it into the install directory's
 * Updates folder. It returns the file's path only after the size, SHA-256 and Windows x64 checks
 * pass. DownloadUpdateAsync first reads a small manifest, validates it and verifies the publisher
 * signature. It then compares the release version with the running assembly and tries a chunked
 * download before falling back to a single full download. LaunchVerifiedUpdate then starts the
 * returned file with an apply-update flag and the current process id.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using PelsaLio.Protocol;

namespace PelsaLio.Agent;

/// <summary>Загружает сведения о релизе, проверяет подпись и файл и отдаёт путь к уже проверенному агенту.</summary>
public static class AgentUpdater
{
    /// <summary>
    /// Falls back to 0.0.0 when the assembly carries no version, so any published version above
    /// 0.0.0 counts as newer.
    /// </summary>
    public static Version CurrentVersion => Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
    public static string VersionLabel => CurrentVersion.ToString(3);

    public static async Task<string?> DownloadUpdateAsync(string relayUrl, IProgress<string> progress, CancellationToken cancellationToken)
    {
        // Reassigning the parameter means every later await, including the chunked download,
        // shares the caller's token plus an overall 15-minute limit.
        using var publicationCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        publicationCancellation.CancelAfter(TimeSpan.FromMinutes(15));
        cancellationToken = publicationCancellation.Token;
        var root = AgentUpdatePolicy.DownloadBase(relayUrl);
        // Redirects are not followed, so a 3xx answer fails the OK status checks below instead of
        // fetching from another location.
        using var releaseHandler = new HttpClientHandler { AllowAutoRedirect = false };
        using var http = new HttpClient(releaseHandler) { Timeout = TimeSpan.FromMinutes(15) };
        http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
        progress.Report("Проверяем последнюю версию…");
        // The manifest gets its own 20-second limit inside the 15-minute budget.
        using var metadataCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        metadataCancellation.CancelAfter(TimeSpan.FromSeconds(20));
        using var response = await http.GetAsync(new Uri(root, AgentUpdatePolicy.ManifestName), HttpCompletionOption.ResponseHeadersRead, metadataCancellation.Token);
        if (response.StatusCode != System.Net.HttpStatusCode.OK)
            throw new IOException($"Не удалось проверить обновление: HTTP {(int)response.StatusCode}.");
        await using var metadataStream = await response.Content.ReadAsStreamAsync(metadataCancellation.Token);
        using var metadata = new MemoryStream();
        var buffer = new byte[4096];
        int read;
        while ((read = await metadataStream.ReadAsync(buffer, metadataCancellation.Token)) != 0)
        {
            // The check runs before writing and works even without Content-Length: a 16,385th byte
            // aborts the read, which bounds memory use.
            if (metadata.Length + read > 16 * 1024) throw new InvalidDataException("Сведения об обновлении слишком велики.");
            metadata.Write(buffer, 0, read);
        }
        var release = JsonSerializer.Deserialize<AgentRelease>(metadata.ToArray(), Wire.Json)
            ?? throw new InvalidDataException("Сведения об обновлении пусты.");
        var version = AgentUpdatePolicy.Validate(release);
        if (!AgentReleaseSigning.Verify(release, AgentUpdatePolicy.PublisherPublicKeyBase64, AgentUpdatePolicy.RequireSignedRelease))
            throw new InvalidDataException("Подпись издателя обновления не подтверждена. Установка отменена.");
        // An equal or older release returns null, which tells the caller there is nothing to
        // install.
        if (version <= CurrentVersion)
        {
            progress.Report($"Установлена последняя версия · {VersionLabel}");
            return null;
        }
        var updates = Path.Combine(StartupManager.InstallDirectory, "Updates");
        Directory.CreateDirectory(updates);
        var drive = new DriveInfo(Path.GetPathRoot(updates)!);
        // Requires three times the release size plus 50 MB; for example, a 40 MB release needs 170
        // MB free.
        if (drive.AvailableFreeSpace < release.Size * 3L + 50L * 1024 * 1024)
            throw new IOException("Для безопасного обновления требуется больше свободного места на системном диске.");
        // The GUID suffix gives each attempt a fresh name, so FileMode.CreateNew below does not
        // collide with leftovers from earlier attempts.
        var output = Path.Combine(updates, $"PelsaLio.Agent-{version}-{Guid.NewGuid():N}.exe");
        try
        {
            // Receives the running executable's path and the published hash and size; a false
            // result falls through to the full download below.
            var assembled = await ChunkedUpdate.TryDownloadAsync(
                http, root, Environment.ProcessPath!, output, release.Sha256, release.Size,
                progress, cancellationToken);
            if (assembled)
            {
                using var existing = File.OpenRead(output);
                if (!AgentUpdatePolicy.IsWindowsX64Executable(existing))
                    throw new InvalidDataException("Обновление не является программой Windows x64.");
                progress.Report("Файл проверен. Перезапуск с сохранением регистрации…");
                return output;
            }
            using var download = await http.GetAsync(
                new Uri(root, AgentUpdatePolicy.ExecutableName), HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            // Because && binds tighter than ||, this reads as "status not OK, or a length is
            // present and differs"; a missing length is tolerated and enforced by the counting
            // loop instead.
            if (download.StatusCode != System.Net.HttpStatusCode.OK
                || download.Content.Headers.ContentLength is { } contentLength
                && contentLength != release.Size)
                throw new IOException("Размер или ответ файла обновления не совпадает с опубликованной версией.");
            await using var stream = await download.Content.ReadAsStreamAsync(cancellationToken);
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            byte[] transferBuffer = new byte[128 * 1024];
            long total = 0;
            var percent = -1;
            await using (var file = new FileStream(
                output, FileMode.CreateNew, FileAccess.Write, FileShare.None, transferBuffer.Length, useAsync: true))
            {
                while ((read = await stream.ReadAsync(transferBuffer, cancellationToken)) != 0)
                {
                    total += read;
                    // Stops as soon as the byte count passes the declared size, before the excess
                    // is hashed or written.
                    if (total > release.Size) throw new InvalidDataException("Файл обновления превышает заявленный размер.");
                    sha.AppendData(transferBuffer, 0, read);
                    await file.WriteAsync(transferBuffer.AsMemory(0, read), cancellationToken);
                    // For example, 5,000,000 of 20,000,000 bytes gives 25; progress is reported
                    // only when this whole number changes.
                    var currentPercent = (int)(total * 100 / release.Size);
                    if (currentPercent != percent)
                    {
                        percent = currentPercent;
                        progress.Report($"Версия {version} · загрузка {currentPercent}%");
                    }
                }
                // Flushes inside the using block so the data is on disk before the file is
                // reopened for the executable check.
                await file.FlushAsync(cancellationToken);
            }
            // Both the byte count and the hash must match; an invalid hex string makes
            // FromHexString throw, and the catch below then deletes the file.
            if (total != release.Size || !CryptographicOperations.FixedTimeEquals(sha.GetHashAndReset(), Convert.FromHexString(release.Sha256)))
                throw new InvalidDataException("Проверка SHA-256 не пройдена. Обновление не будет запущено.");
            using (var verified = File.OpenRead(output))
                if (!AgentUpdatePolicy.IsWindowsX64Executable(verified)) throw new InvalidDataException("Обновление не является программой Windows x64.");
            progress.Report("Файл проверен. Перезапуск с сохранением регистрации…");
            return output;
        }
        catch
        {
            // Runs for any exception, cancellation included, and the bare throw keeps the original
            // exception for the caller.
            if (File.Exists(output)) File.Delete(output);
            throw;
        }
    }

    /// <summary>
    /// Passes "--apply-update" and this process's id in invariant culture, with the working
    /// directory set to the update's folder.
    /// </summary>
    public static void LaunchVerifiedUpdate(string executable)
    {
        var process = Process.Start(new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(executable),
            ArgumentList = { "--apply-update", Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture) },
        });
        // A null process means nothing was started.
        if (process is null) throw new IOException("Не удалось запустить обновление. Текущий агент продолжит работу.");
    }

    /// <summary>
    /// Runs the installed agent from the install directory and throws when Windows returns no
    /// process.
    /// </summary>
    private static Process StartInstalledAgent(string installed) => Process.Start(new ProcessStartInfo(installed)
        {
            UseShellExecute = false,
            WorkingDirectory = StartupManager.InstallDirectory,
        })
        ?? throw new IOException("Windows не смогла запустить агент.");
}
