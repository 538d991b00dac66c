/*
 * Persists label-printing settings as JSON under local application data and offers a fixed list of
 * paper sizes. LoadAsync returns defaults when no file exists and otherwise normalizes what it
 * reads. SaveAsync normalizes first, writes to a uniquely named temporary file, then moves it over
 * the settings file. Normalize trims the printer name, clamps dimensions, timeout and delay to
 * fixed ranges, and collapses the footer.
 */
using System.Text.Json;

namespace PelsaLio.Agent;

public sealed record LabelPaperSize(string Name, int WidthMillimeters, int HeightMillimeters)
{
    /// <summary>
    /// For example, ("Мини", 30, 20) displays as "Мини · 30 × 20 мм".
    /// </summary>
    public string DisplayName => $"{Name} · {WidthMillimeters} × {HeightMillimeters} мм";
    public override string ToString() => DisplayName;
}

public static class LabelPaperSizes
{
    public static IReadOnlyList<LabelPaperSize> All { get; } =
    [
        new("Мини", 30, 20),
        new("Малая", 40, 30),
        new("Маркировка", 43, 25),
        new("Компактная", 50, 30),
        new("Стандарт ПВЗ", 58, 40),
        new("Увеличенная", 58, 60),
        new("Средняя", 75, 50),
        new("Широкая", 100, 50),
        new("Товарная", 100, 70),
        new("Квадратная", 100, 100),
        new("Транспортная", 100, 150)
    ];
}

public static class LabelPrintingSettingsStore
{
    private static readonly string DirectoryPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PelsaLio");

    private static readonly string FilePath = Path.Combine(
        DirectoryPath,
        "label-printing.json");

    public static async Task<LabelPrintingSettings> LoadAsync()
    {
        // The defaults already fall inside every clamp range, so returning them unnormalized is
        // equivalent.
        if (!File.Exists(FilePath)) return new LabelPrintingSettings();

        await using var stream = File.OpenRead(FilePath);
        var settings = await JsonSerializer.DeserializeAsync<LabelPrintingSettings>(stream);
        return Normalize(settings ?? new LabelPrintingSettings());
    }

    public static async Task SaveAsync(LabelPrintingSettings settings)
    {
        settings = Normalize(settings);
        Directory.CreateDirectory(DirectoryPath);
        // A new GUID for each save keeps concurrent saves from writing to the same temporary file.
        var temporaryPath = $"{FilePath}.{Guid.NewGuid():N}.tmp";
        await using (var stream = File.Create(temporaryPath))
        {
            await JsonSerializer.SerializeAsync(stream, settings);
            // The data is flushed before the stream closes and the move replaces the real file.
            await stream.FlushAsync();
        }
        File.Move(temporaryPath, FilePath, true);
    }

    public static LabelPrintingSettings Normalize(LabelPrintingSettings settings)
    {
        // Deserialized strings may be null, which is why they are coalesced. For example, a width
        // of 10 becomes 20, a height of 250 becomes 200 and a timeout of 500 becomes 1500.
        return settings with
        {
            PrinterName = (settings.PrinterName ?? string.Empty).Trim(),
            LabelWidthMillimeters = Math.Clamp(settings.LabelWidthMillimeters, 20, 120),
            LabelHeightMillimeters = Math.Clamp(settings.LabelHeightMillimeters, 20, 200),
            DetectionTimeoutMilliseconds = Math.Clamp(settings.DetectionTimeoutMilliseconds, 1500, 10000),
            PrintDelaySeconds = Math.Clamp(settings.PrintDelaySeconds, 0, 600),
            FooterText = NormalizeFooter(settings.FooterText)
        };
    }

    private static string NormalizeFooter(string value)
    {
        var normalized = string.Join(
            " ",
            (value ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // Longer footers keep only their first 80 characters.
        return normalized.Length <= 80 ? normalized : normalized[..80];
    }
}
