using System.Diagnostics;
using System.Drawing;
using System.Net.Http;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using PelsaLio.Protocol;
using ZXing;
using ZXing.Windows.Compatibility;

namespace PelsaLio.Agent;

/// <summary>
/// Installs the camera recorder when absent, then connects it with a token, reusing the token
/// already stored if the service still accepts it.
/// </summary>
public sealed class IpeyeRecorderManager
{
    static readonly Uri BroadcastApi = new("https://ipeye.ru/api/rest/broadcast");
    static readonly HttpClient Http = CreateHttpClient();
    const long MaxInstallerBytes = 250L * 1024 * 1024;
    public bool IsInstalled() => FindExecutable() is not null;

    public async Task<IpeyeAgentStatus> EnsureAsync(
        IpeyeEnsureCommand command,
        Action<IpeyeAgentStatus> progress,
        CancellationToken cancellationToken)
    {
        var executable = FindExecutable();
        var version = executable is null ? null : FileVersionInfo.GetVersionInfo(executable).FileVersion;
        progress(Status(command, "checking", executable is not null, false, version, message: "Проверяем IPEYE Recorder."));
        if (executable is null)
        {
            progress(Status(command, "downloading", false, false, message: "Скачиваем официальный IPEYE Recorder."));
            var installer = await DownloadInstallerAsync(command, cancellationToken);
            try
            {
                progress(Status(command, "installing", false, false, message: "Устанавливаем IPEYE Recorder."));
                await InstallAsync(installer, cancellationToken);
            }
            finally
            {
                TryDelete(installer);
            }
            executable = FindExecutable();
            if (executable is null)
                return Status(command, "failed", false, false, message: "Установщик завершился, но IPEYE Recorder не найден.");
            version = FileVersionInfo.GetVersionInfo(executable).FileVersion;
        }

        // The stored token is tried first, so a recorder that is already connected is never
        // reconnected and the command's QR image is only decoded when needed.
        var existing = await QueryAccountAsync(await ReadTokenAsync(cancellationToken), cancellationToken);
        if (existing.Connected)
        {
            EnsureRecorderRunning(executable);
            return Status(command, "connected", true, true, version, existing.StreamName, "IPEYE Recorder уже подключён.");
        }

        progress(Status(command, "connecting", true, false, version, message: $"Подключаем QR ZennoVan: {command.PointName}."));
        // Decoding throws on a bad image or token instead of returning a failed status, so the
        // caller must handle those exceptions.
        var token = DecodeQr(command.QrImageBase64);
        var account = await QueryAccountAsync(token, cancellationToken);
        if (!account.Connected)
            return Status(command, "failed", true, false, version, message: "QR-код ZennoVan не принят сервисом IPEYE.");
        // The token is saved only after the service accepts it, so a rejected QR code never
        // overwrites a working token.
        await SaveTokenAsync(token, cancellationToken);
        // The recorder is restarted so that it picks up the token written to its settings file.
        RestartRecorder(executable);
        return Status(command, "connected", true, true, version, account.StreamName, "IPEYE Recorder установлен и подключён.");
    }

    static IpeyeAgentStatus Status(
        IpeyeEnsureCommand command,
        string state,
        bool installed,
        bool connected,
        string? version = null,
        string? streamName = null,
        string? message = null) => new(
        "ipeye.status",
        command.RequestId,
        state,
        installed,
        connected,
        version,
        streamName,
        message);

    /// <summary>
    /// The uninstall entries are searched in both registry views and both hives, and the fixed
    /// install folders are only a fallback. Hives that cannot be read are skipped.
    /// </summary>
    static string? FindExecutable()
    {
        foreach (var registryView in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        {
            try
            {
                using var root = RegistryKey.OpenBaseKey(hive, registryView)
                    .OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall");
                if (root is null) continue;
                foreach (var name in root.GetSubKeyNames())
                {
                    using var item = root.OpenSubKey(name);
                    if (item?.GetValue("DisplayName") is not string { } value ||
                        !value.Contains("IPEYE Recorder", StringComparison.OrdinalIgnoreCase))
                        continue;
                    var location = item?.GetValue("InstallLocation") as string;
                    // The display icon value can carry a quoted path and an icon index, as in
                    // "C:\x\IPEYE Recorder.exe",0, so only the part before the comma is kept,
                    // without its quotes.
                    var icon = (item?.GetValue("DisplayIcon") as string)?.Split(',')[0].Trim('"');
                    foreach (var candidate in new[] { icon, string.IsNullOrWhiteSpace(location) ? null : Path.Combine(location, "IPEYE Recorder.exe") })
                    {
                        if (!string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate))
                            return Path.GetFullPath(candidate);
                    }
                }
            }
            catch (Exception exception) when (
                exception is SecurityException or UnauthorizedAccessException or IOException)
            {
            }
        }
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var programs = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        return new[]
        {
            Path.Combine(local, "Programs", "ipeye-recorder", "IPEYE Recorder.exe"),
            Path.Combine(local, "Programs", "IPEYE Recorder", "IPEYE Recorder.exe"),
            Path.Combine(programs, "IPEYE Recorder", "IPEYE Recorder.exe")
        }.FirstOrDefault(File.Exists);
    }

    static async Task<string> DownloadInstallerAsync(IpeyeEnsureCommand command, CancellationToken cancellationToken)
    {
        // Only an absolute HTTPS address on files.ipeye.ru is downloaded. Together with disabled
        // redirects, this keeps the download on that host.
        if (!Uri.TryCreate(command.InstallerUrl, UriKind.Absolute, out var source) ||
            source.Scheme != Uri.UriSchemeHttps ||
            !string.Equals(source.Host, "files.ipeye.ru", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Адрес установщика IPEYE не разрешён.");
        // Sixty-four characters is the hex length of a SHA-256 digest. Input that is not valid hex
        // still throws later, from FromHexString.
        if (command.InstallerSha256.Length != 64)
            throw new InvalidOperationException("Контрольная сумма установщика некорректна.");

        using var response = await Http.GetAsync(
            source,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        response.EnsureSuccessStatusCode();
        // The declared length is checked early, but the byte count in the loop is the real limit,
        // because the header can be absent or wrong.
        if (response.Content.Headers.ContentLength is > MaxInstallerBytes)
            throw new InvalidDataException("Установщик IPEYE слишком большой.");
        // CreateNew with a fresh Guid name means an existing temp file is never reused or
        // overwritten.
        var path = Path.Combine(Path.GetTempPath(), $"IPEYE-recorder-{Guid.NewGuid():N}.exe");
        await using (var input = await response.Content.ReadAsStreamAsync(cancellationToken))
        await using (var output = new FileStream(
            path,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            128 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan))
        {
            var buffer = new byte[128 * 1024];
            long total = 0;
            while (await input.ReadAsync(buffer, cancellationToken) is > 0 and var count)
            {
                total += count;
                // The limit is 250 MiB, which is 262,144,000 bytes. The download stops as soon as
                // the total passes it, and the partial file stays until the caller's cleanup runs.
                if (total > MaxInstallerBytes)
                    throw new InvalidDataException("Установщик IPEYE слишком большой.");
                await output.WriteAsync(buffer.AsMemory(0, count), cancellationToken);
            }
        }
        await using (var verify = File.OpenRead(path))
        {
            var digest = Convert.ToHexString(await SHA256.HashDataAsync(verify, cancellationToken))
                .ToLowerInvariant();
            if (!CryptographicOperations.FixedTimeEquals(
                    Convert.FromHexString(digest),
                    Convert.FromHexString(command.InstallerSha256)))
            {
                // The file is deleted here because the caller never receives the path when the
                // hash does not match; the verify stream is closed first, as Windows keeps an open
                // file from being deleted.
                await verify.DisposeAsync();
                TryDelete(path);
                throw new InvalidDataException("Контрольная сумма установщика IPEYE не совпала.");
            }
        }
        return path;
    }

    static async Task InstallAsync(string path, CancellationToken cancellationToken)
    {
        // /S asks for a silent install, and runas needs shell execute. Declining the elevation
        // prompt surfaces as an exception from Process.Start.
        using var process = Process.Start(new ProcessStartInfo(path, "/S")
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden
        }) ?? throw new InvalidOperationException("Не удалось запустить установщик IPEYE.");
        await process.WaitForExitAsync(cancellationToken);
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"Установщик IPEYE завершился с кодом {process.ExitCode}.");
    }

    static string DecodeQr(string base64)
    {
        var bytes = Convert.FromBase64String(base64);
        // The size check runs before the image is parsed: under 64 bytes, or over 512 KiB (524,288
        // bytes), is rejected.
        if (bytes.Length is < 64 or > 512 * 1024)
            throw new InvalidDataException("Размер QR-кода ZennoVan некорректен.");
        using var stream = new MemoryStream(bytes, writable: false);
        using var bitmap = new Bitmap(stream);
        var result = new BarcodeReader
        {
            AutoRotate = true,
            Options = new ZXing.Common.DecodingOptions
            {
                PossibleFormats = [BarcodeFormat.QR_CODE],
                TryHarder = true
            }
        }.Decode(bitmap)?.Text?.Trim();
        // The token must be 32 to 512 characters with no whitespace, because it is sent as a
        // Bearer header value.
        if (string.IsNullOrWhiteSpace(result) || result.Length is < 32 or > 512 ||
            result.Any(char.IsWhiteSpace))
            throw new InvalidDataException("QR-код ZennoVan не содержит допустимый токен IPEYE.");
        return result;
    }

    sealed record IpeyeAccount(bool Connected, string? StreamName);

    /// <summary>
    /// Any failure counts as not connected, including HTTP errors, bad JSON, timeouts, or a status
    /// that is neither true nor a non-zero number. Cancellation also returns not connected instead
    /// of throwing.
    /// </summary>
    static async Task<IpeyeAccount> QueryAccountAsync(string? token, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(token)) return new(false, null);
        using var request = new HttpRequestMessage(HttpMethod.Get, BroadcastApi);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        try
        {
            using var response = await Http.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode) return new(false, null);
            await using var body = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var document = await JsonDocument.ParseAsync(body, cancellationToken: cancellationToken);
            var root = document.RootElement;
            if (!root.TryGetProperty("status", out var status) ||
                (status.ValueKind != JsonValueKind.True &&
                 (status.ValueKind != JsonValueKind.Number || !status.TryGetInt32(out var code) || code == 0)))
                return new(false, null);
            if (!root.TryGetProperty("message", out var message) || message.ValueKind != JsonValueKind.Array)
                return new(true, null);
            // Up to three non-blank stream names are joined for display, such as "a, b, c". When
            // there are none, the stream name is null.
            var names = message.EnumerateArray()
                .Select(item => item.TryGetProperty("name", out var name) ? name.GetString()?.Trim() : null)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Take(3)
                .ToArray();
            return new(true, names.Length == 0 ? null : string.Join(", ", names));
        }
        catch (Exception exception) when (
            exception is HttpRequestException or JsonException or TaskCanceledException)
        {
            return new(false, null);
        }
    }

    static async Task<string?> ReadTokenAsync(CancellationToken cancellationToken)
    {
        var path = SettingsPath();
        if (!File.Exists(path)) return null;
        try
        {
            await using var stream = File.OpenRead(path);
            var settings = await JsonNode.ParseAsync(stream, cancellationToken: cancellationToken);
            return settings?["token"]?.GetValue<string>()?.Trim();
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    static async Task SaveTokenAsync(string token, CancellationToken cancellationToken)
    {
        var path = SettingsPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        JsonObject settings;
        try
        {
            await using var input = File.OpenRead(path);
            // Other keys in the recorder's settings file are kept. Only the token is replaced.
            settings = await JsonNode.ParseAsync(input, cancellationToken: cancellationToken) as JsonObject ?? new();
        }
        catch (Exception exception) when (
            exception is FileNotFoundException or DirectoryNotFoundException or JsonException)
        {
            settings = new();
        }
        settings["token"] = token;
        // Writing to a unique temp file and then moving it over the original means readers never
        // see a half-written settings file.
        var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        await using (var output = File.Create(temporary))
        {
            await JsonSerializer.SerializeAsync(output, settings, cancellationToken: cancellationToken);
            await output.FlushAsync(cancellationToken);
        }
        File.Move(temporary, path, overwrite: true);
    }

    static string SettingsPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "ipeye-recorder",
        "storage",
        "settings.json");

    static void EnsureRecorderRunning(string executable)
    {
        // The recorder is started only when no process with that name is running. The process
        // handles are always disposed.
        var processes = Process.GetProcessesByName("IPEYE Recorder");
        try
        {
            if (processes.Length == 0)
                Process.Start(new ProcessStartInfo(executable) { UseShellExecute = true });
        }
        finally
        {
            foreach (var process in processes) process.Dispose();
        }
    }

    static void RestartRecorder(string executable)
    {
        foreach (var process in Process.GetProcessesByName("IPEYE Recorder"))
        {
            try
            {
                // The recorder is asked to close and given up to 3 seconds per process. A new
                // instance starts even if an old one is still exiting.
                process.CloseMainWindow();
                process.WaitForExit(3000);
            }
            catch (Exception exception) when (
                exception is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
            }
            finally
            {
                process.Dispose();
            }
        }
        Process.Start(new ProcessStartInfo(executable) { UseShellExecute = true });
    }

    static void TryDelete(string path)
    {
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Redirects are disabled so requests cannot be sent on to another host. The four-minute
    /// timeout covers the whole installer download.
    /// </summary>
    static HttpClient CreateHttpClient() => new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromMinutes(4)
    };
}
