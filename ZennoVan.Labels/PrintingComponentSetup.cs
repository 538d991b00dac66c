using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Windows;

namespace ZennoVan.Labels;

/// <summary>
/// Installs the Microsoft Visual C++ x64 runtime that WB recognition needs: downloads it over
/// HTTPS, runs it only if Windows trusts its Authenticode signature and the signer is Microsoft,
/// elevated through the Windows prompt and without a restart.
/// </summary>
internal static class PrintingComponentSetup
{
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>async void: the window calls it from a click and stays responsive during the download.</summary>
    public static async void Run(Window owner)
    {
        var path = Path.Combine(Path.GetTempPath(), $"vc_redist.x64.{Guid.NewGuid():N}.exe");
        try
        {
            using (var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
            await using (var file = File.Create(path))
            await using (var download = await client.GetStreamAsync(PrintingDiagnostics.RuntimeUrl))
                await download.CopyToAsync(file);
            if (!await Task.Run(() => IsSignedByMicrosoft(path)))
            {
                MessageBox.Show(owner, "Загруженный файл не подписан Microsoft или его подпись недействительна. Установка отменена.",
                    "Подготовить печать", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            using var setup = Process.Start(new ProcessStartInfo(path, "/install /norestart")
                { UseShellExecute = true, Verb = "runas" })!;
            await setup.WaitForExitAsync();
            // 3010: installed, Windows wants a restart; 1638: a newer version is already there.
            MessageBox.Show(owner, setup.ExitCode switch
                {
                    0 or 1638 => "Компонент Microsoft Visual C++ x64 установлен. Повторите проверку настроек.",
                    3010 => "Компонент установлен. Перезагрузите компьютер, когда будет удобно, и повторите проверку.",
                    var code => $"Установка не завершена (код {code}). Повторите попытку или установите компонент с сайта Microsoft вручную."
                },
                "Подготовить печать", MessageBoxButton.OK,
                setup.ExitCode is 0 or 1638 or 3010 ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Win32Exception error) when (error.NativeErrorCode == 1223)
        {
            // 1223: the user declined the Windows prompt.
            MessageBox.Show(owner, "Установка отменена.", "Подготовить печать", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception error)
        {
            MessageBox.Show(owner, "Не удалось установить компонент: " + error.Message,
                "Подготовить печать", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            try { File.Delete(path); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
    }

    private static bool IsSignedByMicrosoft(string path)
    {
        var name = Marshal.StringToHGlobalUni(path);
        var file = Marshal.AllocHGlobal(Marshal.SizeOf<TrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(new TrustFileInfo { Size = (uint)Marshal.SizeOf<TrustFileInfo>(), FilePath = name }, file, false);
            // No UI (2), a file (1), revocation checked along the whole chain (1).
            var data = new TrustData
            {
                Size = (uint)Marshal.SizeOf<TrustData>(), UiChoice = 2, RevocationChecks = 1, UnionChoice = 1, File = file
            };
            var action = GenericVerifyV2;
            if (WinVerifyTrust(-1, ref action, ref data) != 0) return false;
        }
        finally
        {
            Marshal.FreeHGlobal(file);
            Marshal.FreeHGlobal(name);
        }
        // X509CertificateLoader has no counterpart that reads a signed file's signer.
#pragma warning disable SYSLIB0057
        var subject = X509Certificate.CreateFromSignedFile(path).Subject;
#pragma warning restore SYSLIB0057
        return subject.Split(", ").Contains("O=Microsoft Corporation");
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(nint window, ref Guid action, ref TrustData data);

    [StructLayout(LayoutKind.Sequential)]
    private struct TrustFileInfo { public uint Size; public nint FilePath, File, KnownSubject; }

    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData
    {
        public uint Size; public nint PolicyCallbackData, SipClientData;
        public uint UiChoice, RevocationChecks, UnionChoice; public nint File;
        public uint StateAction; public nint StateData, UrlReference;
        public uint ProviderFlags, UiContext; public nint SignatureSettings;
    }
}
