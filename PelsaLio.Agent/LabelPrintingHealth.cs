/*
 * Keeps at most one current label-printing failure and mirrors it to a JSON file under local
 * application data, so the type restores it on first use. Failed records a failure with a fresh
 * id, and Recovered clears it only when the printer matches. One lock guards every read and
 * change. Save writes a temporary file and then moves it over the old one.
 */
using System.Text.Json;

namespace PelsaLio.Agent;

public static class LabelPrintingHealth
{
    private static readonly object Gate = new();
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PelsaLio",
        "label-health.json");
    /// <summary>
    /// This runs once, when the type initializes.
    /// </summary>
    private static Failure? failure = Load();

    public static Failure? Current
    {
        get { lock (Gate) return failure; }
    }

    public static void Failed(string printer, string code)
    {
        lock (Gate)
        {
            // If the same printer and code are reported again, the existing Id is kept and nothing
            // is rewritten to disk.
            if (failure?.Printer == printer && failure.Code == code) return;

            failure = new Failure(Guid.NewGuid().ToString("N"), code, printer);
            Save();
        }
    }

    public static void Recovered(string printer)
    {
        lock (Gate)
            if (failure?.Printer == printer)
            {
                failure = null;
                Save();
            }
    }

    /// <summary>The failure Save wrote last; a missing or unreadable file means none.</summary>
    internal static Failure? Load()
    {
        try { return JsonSerializer.Deserialize<Failure>(File.ReadAllText(FilePath)); }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // When failure is null the file holds JSON null, which Load reads back as no failure.
            File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(failure));
            File.Move(FilePath + ".tmp", FilePath, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    public sealed record Failure(string Id, string Code, string Printer);
}
