/*
 * Describes a planned maintenance job, checks it, and turns it into the localized text a user sees
 * before a technician connects. IsValid enforces the limits, and ComposeNotice relies on it by
 * throwing for any plan that fails.
 */
namespace PelsaLio.Protocol;

public sealed record TechnicalWorkPlan(
    TechnicalWorkKind Kind,
    string Summary,
    int ExpectedMinutes);

public static class TechnicalSupportPolicy
{
    public const int MinimumMinutes = 5;
    public const int MaximumMinutes = 240;
    public const int MaximumSummaryLength = 300;
    public const string NoticeTitle = "PelsaLio: проводятся технические работы";

    /// <summary>
    /// Lists every declared TechnicalWorkKind, in enum order.
    /// </summary>
    public static IReadOnlyList<TechnicalWorkKind> Kinds { get; } = Enum.GetValues<TechnicalWorkKind>();

    /// <summary>
    /// Any value not listed, including undefined casts, falls back to the generic label.
    /// </summary>
    public static string DisplayName(TechnicalWorkKind kind) => kind switch
    {
        TechnicalWorkKind.Computer => "Компьютер и Windows",
        TechnicalWorkKind.Programs => "Программы и обновления",
        TechnicalWorkKind.Cameras => "Камеры HiWatch / MATRIXtech",
        TechnicalWorkKind.Network => "Сеть и роутер TP-Link",
        TechnicalWorkKind.AccessRestriction => "Ограничение доступа на время работ",
        TechnicalWorkKind.Diagnostics => "Диагностика ошибки",
        _ => "Другие технические работы"
    };

    /// <summary>
    /// The whitespace test runs before Trim, which keeps a null Summary away from Trim. The trimmed
    /// summary must be 5 to 300 characters, and the minutes must fall between 5 and 240.
    /// </summary>
    public static bool IsValid(TechnicalWorkPlan? plan)
        => plan != null
           && Enum.IsDefined(plan.Kind)
           && !string.IsNullOrWhiteSpace(plan.Summary)
           && plan.Summary.Trim().Length is >= 5 and <= MaximumSummaryLength
           && plan.ExpectedMinutes is >= MinimumMinutes and <= MaximumMinutes;

    public static string ComposeNotice(TechnicalWorkPlan plan)
    {
        if (!IsValid(plan))
            throw new ArgumentException("Некорректный план технических работ.", nameof(plan));

        // In this raw literal, the indentation up to the closing quotes is stripped from every
        // line. The summary is trimmed here too, matching what IsValid measured.
        return $"""
        Технический специалист PelsaLio готовится подключиться к этому компьютеру.

        Вид работ: {DisplayName(plan.Kind)}.
        Что будет выполнено: {plan.Summary.Trim()}
        Ориентировочное время: {plan.ExpectedMinutes} мин.

        До завершения работ продолжайте обслуживание с резервного устройства. При необходимости удалённый доступ можно приостановить в PelsaLio Agent.
        """;
    }
}
