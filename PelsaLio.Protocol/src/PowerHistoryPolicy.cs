/*
 * Maps Windows power event provider and ID pairs to kind names, checks uploaded power history
 * batches against those kinds and limits, and gives Russian display labels for each kind.
 */
namespace PelsaLio.Protocol;

public static class PowerHistoryPolicy
{
    public const int MaxBatch = 100;
    public const int MaxBodyBytes = 48 * 1024;
    public const int RetentionDays = 365;
    public const int MaxStoredEvents = 5000;

    /// <summary>
    /// Unknown pairs give null; the five pairs here are the kind and ID pairs that Valid accepts.
    /// </summary>
    public static string? Classify(string provider, int eventId) => (provider, eventId) switch
    {
        ("Microsoft-Windows-Kernel-General", 12) => "startup",
        ("Microsoft-Windows-Kernel-General", 13) => "shutdown",
        ("Microsoft-Windows-Kernel-Power", 41) => "unexpected_shutdown",
        ("Microsoft-Windows-Kernel-Power", 42) => "sleep",
        ("Microsoft-Windows-Power-Troubleshooter", 1) => "resume",
        _ => null
    };

    public static bool Valid(PowerHistoryUpload upload, DateTimeOffset now)
    {
        // Fails on a null upload, a status other than ok or unavailable, null events, or more than
        // 100 events; an empty array passes.
        if (upload is null || upload.Status is not ("ok" or "unavailable")
            || upload.Events is null || upload.Events.Length > MaxBatch)
            return false;
        // Each event needs a 64-character hex key and a time from 365 days back to 10 minutes
        // ahead, so now minus 366 days fails; the provider is not checked.
        return upload.Events.All(e => e is not null
            && e.EventKey?.Length == 64 && e.EventKey.All(Uri.IsHexDigit)
            && e.RecordedAt >= now.AddDays(-RetentionDays) && e.RecordedAt <= now.AddMinutes(10)
            && (e.Kind, e.WindowsEventId) is ("startup", 12) or ("shutdown", 13)
                or ("unexpected_shutdown", 41) or ("sleep", 42) or ("resume", 1));
    }

    /// <summary>
    /// Unknown kinds fall back to a generic power event label.
    /// </summary>
    public static string Label(string kind) => kind switch
    {
        "startup" => "Включение · запуск Windows",
        "shutdown" => "Выключение · завершение Windows",
        "unexpected_shutdown" => "Обнаружено аварийное выключение",
        "sleep" => "Переход в сон",
        "resume" => "Выход из сна",
        _ => "Событие питания"
    };
}
