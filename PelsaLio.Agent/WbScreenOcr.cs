using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace PelsaLio.Agent;

/// <summary>One recognised word in image pixels; <see cref="Line"/> is the index of its OCR line.</summary>
public sealed record OcrWordBox(
    string Text, double X, double Y, double Width, double Height, float Confidence, int Line);

/// <summary>A part of the Ozon page to read again enlarged: the «Найдено» counter or a row's time.</summary>
internal readonly record struct OzonOcrRegion(Rectangle Bounds, bool Counter);

/// <summary>
/// Captures the foreground window's pixels and reads them with Windows.Media.Ocr (Russian) for
/// the WB card and the Ozon intake page.
/// </summary>
public sealed class WbScreenOcr
{
    private const int DetailScale = 2;
    private static readonly TimeSpan RecognitionTimeout = TimeSpan.FromSeconds(3);
    private static readonly CellDetection Unrecognised =
        new(CellObservationMode.OzonUnavailable, Array.Empty<CellObservation>(), null);
    // WB pick-up point windows, matched as OzonIntakeCellParser matches Ozon's titles.
    private static readonly string[] TargetTitles = ["WB ПВЗ", "ПВЗ WB", "Wildberries ПВЗ", "ПВЗ Wildberries", "WB Point"];
    private static OcrEngine? _engine;
    private static volatile string _lastDiagnostic = "Распознавание WB ещё не выполнялось.";

    /// <summary>What the last WB read saw and why it accepted or refused the card.</summary>
    public static string LastDiagnostic => _lastDiagnostic;

    public async Task<WbOcrRead> ReadAsync(nint window, string scannedCode, CancellationToken ct)
    {
        try
        {
            using var image = Capture(window);
            var words = await RecognizeAsync(image, ct);
            var match = WbOcrPolicy.Match(words, scannedCode, image.Width, out var diagnostic);
            _lastDiagnostic = diagnostic;
            return new WbOcrRead(match);
        }
        catch (Exception error) when (error is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // A busy or failed recognition is only this read's loss; the caller reads again.
            _lastDiagnostic = "Экран WB не распознан.\n" + DescribeException(error);
            return new WbOcrRead(null, "Экран WB не распознан. Этикетка не отправлена.");
        }
    }

    internal async Task<OzonOcrRead> ReadOzonAsync(nint window, CancellationToken ct)
    {
        try
        {
            using var image = Capture(window);
            var words = await RecognizeAsync(image, ct);
            // The counter and the rows' times decide the match: read them again enlarged and put
            // the result in place of the words the full read found there.
            foreach (var region in OzonIntakeOcrPolicy.DetailRegions(words, image.Width, image.Height))
            {
                using var crop = new Bitmap(region.Bounds.Width * DetailScale, region.Bounds.Height * DetailScale);
                using (var graphics = Graphics.FromImage(crop))
                {
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    graphics.DrawImage(image, new Rectangle(0, 0, crop.Width, crop.Height), region.Bounds, GraphicsUnit.Pixel);
                }
                var detail = (await RecognizeAsync(crop, ct)).Select(word => word with
                {
                    X = region.Bounds.X + word.X / DetailScale,
                    Y = region.Bounds.Y + word.Y / DetailScale,
                    Width = word.Width / DetailScale,
                    Height = word.Height / DetailScale,
                }).ToArray();
                if (OzonIntakeOcrPolicy.ReadDetail(region, detail) is not { } read) continue;
                words.RemoveAll(word => word.X >= region.Bounds.Left && word.Y >= region.Bounds.Top
                    && word.X + word.Width <= region.Bounds.Right && word.Y + word.Height <= region.Bounds.Bottom);
                words.Add(read);
            }
            return new OzonOcrRead(OzonIntakeOcrPolicy.Read(words, image.Width, image.Height) ?? Unrecognised);
        }
        catch (Exception error) when (error is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return new OzonOcrRead(Unrecognised, Retryable: true);
        }
    }

    public static nint ForegroundWindow() => GetForegroundWindow();

    public static bool IsTargetWindow(nint window)
    {
        if (window == 0) return false;
        var title = new StringBuilder(512);
        GetWindowText(window, title, title.Capacity);
        var text = title.ToString().Trim();
        return TargetTitles.Any(target => string.Equals(text, target, StringComparison.OrdinalIgnoreCase)
            || text.StartsWith(target + " — ", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith(target + " - ", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Throws when Windows has no Russian text recogniser.</summary>
    public static void VerifyComponents() => Engine();

    /// <summary>Type, code and message of the error and of each inner one, for the user.</summary>
    public static string DescribeException(Exception exception)
    {
        var lines = new List<string>();
        for (var error = exception; error is not null; error = error.InnerException)
        {
            var code = error is Win32Exception win32 ? win32.NativeErrorCode : error.HResult;
            lines.Add($"{error.GetType().Name} (0x{code:X8}): {error.Message}");
        }
        return string.Join("\nВнутренняя ошибка: ", lines);
    }

    private static OcrEngine Engine() => _engine ??=
        OcrEngine.TryCreateFromLanguage(new Language("ru"))
        ?? throw new InvalidOperationException(
            "В Windows не установлено распознавание русского текста. "
            + "Добавьте русский язык в «Параметры → Время и язык → Язык».");

    private static Bitmap Capture(nint window)
    {
        if (window == 0 || !GetWindowRect(window, out var bounds)) throw new Win32Exception();
        int width = bounds.Right - bounds.Left, height = bounds.Bottom - bounds.Top;
        if (width <= 0 || height <= 0) throw new InvalidOperationException("Окно свёрнуто.");
        var image = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
        using var graphics = Graphics.FromImage(image);
        // The window is in the foreground, so the screen shows it as the user sees it.
        graphics.CopyFromScreen(bounds.Left, bounds.Top, 0, 0, new Size(width, height));
        return image;
    }

    private static async Task<List<OcrWordBox>> RecognizeAsync(Bitmap image, CancellationToken ct)
    {
        var engine = Engine();
        // The engine refuses larger images: read a reduced copy and scale its words back.
        var scale = Math.Min(1, (double)OcrEngine.MaxImageDimension / Math.Max(image.Width, image.Height));
        using var reduced = scale < 1
            ? new Bitmap(image, Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale)))
            : null;
        using var bitmap = ToSoftwareBitmap(reduced ?? image);
        var result = await engine.RecognizeAsync(bitmap).AsTask(ct).WaitAsync(RecognitionTimeout, ct);
        var words = new List<OcrWordBox>();
        for (int line = 0; line < result.Lines.Count; line++)
        {
            foreach (var word in result.Lines[line].Words)
            {
                var box = word.BoundingRect;
                // Windows.Media.Ocr gives no per-word confidence and returns only the words it
                // accepted, so every word gets the full 100: the policies' confidence floors pass
                // and their position and format checks decide.
                words.Add(new OcrWordBox(word.Text, box.X / scale, box.Y / scale,
                    box.Width / scale, box.Height / scale, 100f, line));
            }
        }
        return words;
    }

    private static SoftwareBitmap ToSoftwareBitmap(Bitmap image)
    {
        var data = image.LockBits(new Rectangle(0, 0, image.Width, image.Height),
            ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
        try
        {
            var pixels = new byte[image.Width * image.Height * 4];
            for (int row = 0; row < image.Height; row++)
                Marshal.Copy(data.Scan0 + row * data.Stride, pixels, row * image.Width * 4, image.Width * 4);
            return SoftwareBitmap.CreateCopyFromBuffer(pixels.AsBuffer(), BitmapPixelFormat.Bgra8,
                image.Width, image.Height, BitmapAlphaMode.Premultiplied);
        }
        finally
        {
            image.UnlockBits(data);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint window, StringBuilder text, int capacity);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetWindowRect(nint window, out NativeRect rect);
}
