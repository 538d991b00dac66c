/*
 * Recognizes an intake screen from OCR text regions and reads, for each card row, its cell label,
 * an optional product code and an optional timestamp. Detect drops regions with unusable geometry
 * and decides from the action labels, page title or host, heading and counter whether the screen
 * is recognized. It then binds each EditCell region to the cell label just above it, and to the
 * code and time lying between them. ReadFoundCount supplies a counter that cross-checks the number
 * of rows. Any conflict yields an OzonIntake detection with no rows and a null count instead of a
 * guess.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace PelsaLio.Agent;

/// <summary>Parses the unambiguous cell/action rows used by the Ozon PVZ intake editor.</summary>
public static partial class OzonIntakeCellParser
{
    private const string ManualIntake = "Принять вручную";
    private const string ReportDamage = "Зафиксировать повреждения";
    private const string EditCell = "Изменить";
    private const string EmptyIntake = "Нет принятых товаров";
    private const string Found = "Найдено";
    private const string OzonHost = "turbo-pvz.ozon.ru";
    /// <summary>
    /// Supplies the Russian month names that TryReadTimestamp needs for TryParseExact.
    /// </summary>
    private static readonly CultureInfo Russian = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>
    /// Only the text is trimmed, and the whole string must equal the label ignoring case, so
    /// "Изменить " matches but "Изменить ячейку" does not.
    /// </summary>
    private static bool Is(string text, string label) => string.Equals(text.Trim(), label, StringComparison.OrdinalIgnoreCase);

    internal static bool IsOzon(string text) => IsOzonTitle(text, "Турбо ПВЗ")
        || IsOzonTitle(text, "Система управления заказами ПВЗ")
        || Is(text, OzonHost)
        || text.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            && Uri.TryCreate(text, UriKind.Absolute, out var uri)
            && uri.IsDefaultPort
            && uri.UserInfo.Length == 0
            && Is(uri.Host, OzonHost);

    /// <summary>
    /// Accepts the bare title, or the title followed by a spaced em dash or hyphen and any suffix.
    /// </summary>
    private static bool IsOzonTitle(string text, string title) => Is(text, title)
        || text.StartsWith(title + " — ", StringComparison.OrdinalIgnoreCase)
        || text.StartsWith(title + " - ", StringComparison.OrdinalIgnoreCase);

    private static bool IsIntakeHeading(string text) => Is(text, "Текущий прием") || Is(text, "Приём");

    /// <summary>
    /// Tells whether a single OCR string could matter to Detect, using the same per-region
    /// predicates. Plain alphanumerics such as "AB123" pass through TryProductCode.
    /// </summary>
    public static bool IsRelevant(string text) =>
        IsOzon(text) ||
        IsIntakeHeading(text) ||
        Is(text, "Главная") ||
        Is(text, ManualIntake) ||
        Is(text, ReportDamage) ||
        Is(text, EditCell) ||
        Is(text, EmptyIntake) ||
        IsCountCaption(text) ||
        FoundCountPattern().IsMatch(text.Trim()) ||
        IsCountValue(text.Trim()) ||
        TimestampPattern().IsMatch(text.Trim()) ||
        CellPattern().IsMatch(text.Trim()) ||
        TryProductCode(text) is not null;

    /// <summary>
    /// Ordinal and case-sensitive, which matches the exact prefix Detect writes when it normalizes
    /// return cells.
    /// </summary>
    public static bool IsReturnCell(string cell) => cell.StartsWith("Возврат-", StringComparison.Ordinal);

    public static string? NormalizeProductCode(string text)
    {
        // The non-breaking hyphen and the en dash are folded to '-' so the patterns and the stored
        // code see a single dash form.
        var value = text.Trim().Replace('‑', '-').Replace('–', '-');
        // Anything that also parses as a cell label is rejected. "12-345" is refused because it is
        // a cell label, while "12345" (length 5, has a digit, not a cell) is accepted as a code.
        if (value.Length is < 5 or > 128 || !value.Any(char.IsAsciiDigit) || !ProductCodePattern().IsMatch(value) || CellPattern().IsMatch(value))
            return null;
        // Upper-casing lets the ordinal Distinct in Detect treat case variants of one code as the
        // same value.
        return value.ToUpperInvariant();
    }

    private static string? TryProductCode(string text)
    {
        var match = ProductCodeLabel().Match(text.Trim());
        // When a known label prefix is present, only the captured remainder is validated;
        // otherwise the whole text is.
        return NormalizeProductCode(match.Success ? match.Groups[1].Value : text);
    }

    internal static OzonIntakeTime? TryReadTimestamp(string text)
    {
        text = text.Trim();
        // The screen shows no year, so a fixed one is appended. 2000 is a leap year, so a 29
        // February reading is not rejected.
        if (!TimestampPattern().IsMatch(text) ||
            !DateTime.TryParseExact(text + " 2000", "d MMMM HH:mm yyyy", Russian, DateTimeStyles.AllowWhiteSpaces, out var parsed))
            return null;
        // The placeholder year is discarded; only day, month, hour and minute are kept.
        return new OzonIntakeTime(parsed.Day, parsed.Month, parsed.Hour, parsed.Minute);
    }

    private static bool IsCountCaption(string text) => Is(text.Trim().TrimEnd(':'), Found);
    /// <summary>
    /// Capped at six digits, like FoundCountPattern, so int.Parse cannot overflow.
    /// </summary>
    private static bool IsCountValue(string text) => text.Length is >= 1 and <= 6 && text.All(char.IsAsciiDigit);

    /// <summary>
    /// Readings come from combined "Найдено: N" text and from standalone numbers on the caption's
    /// line. Those numbers must start between 0.3 heights before the caption's right edge and 2
    /// heights after it. For a caption at X=100, width 80, height 20, that range is X 174 to 220.
    /// Readings of 3 and 3 give 3; readings of 3 and 4 give null.
    /// </summary>
    private static int? ReadFoundCount(IReadOnlyList<CellTextRegion> visible)
    {
        // OCR can split compact text and may place the numeric value on a nearby
        // separate line. Keep only an unambiguous nearby match, never an estimate.
        var counts = new HashSet<int>();
        foreach (var region in visible)
        {
            var text = region.Text.Trim();
            var same = FoundCountPattern().Match(text);
            if (same.Success)
                counts.Add(int.Parse(same.Groups[1].Value, CultureInfo.InvariantCulture));

            if (IsCountCaption(text))
            {
                foreach (var value in visible.Where(value =>
                             IsCountValue(value.Text.Trim()) &&
                             SameLine(region, value) &&
                             value.X >= region.X + region.Width - region.Height * 0.3 &&
                             value.X <= region.X + region.Width + region.Height * 2))
                {
                    counts.Add(int.Parse(value.Text.Trim(), CultureInfo.InvariantCulture));
                }
            }
        }
        return counts.Count == 1 ? counts.Single() : null;
    }

    public static CellDetection? Detect(IReadOnlyList<CellTextRegion> regions)
    {
        // NaN, infinite or non-positive boxes are dropped so the geometric tests below stay
        // meaningful. IsOzon on the next lines still scans the unfiltered list.
        var visible = regions
            .Where(r => double.IsFinite(r.X) && double.IsFinite(r.Y)
                && double.IsFinite(r.Width) && double.IsFinite(r.Height) && r.Width > 0 && r.Height > 0)
            .ToArray();
        var manual = visible.Any(r => Is(r.Text, ManualIntake));
        var damage = visible.Any(r => Is(r.Text, ReportDamage));
        var ozon = regions.Any(r => IsOzon(r.Text));
        if (!manual && !damage && !ozon)
            return null;

        // The site is recognized, but the screen is not confirmed as the intake editor.
        var unknown = new CellDetection(CellObservationMode.OzonUnavailable, Array.Empty<CellObservation>(), null);
        var foundCount = ReadFoundCount(visible);
        // Both intake actions identify the screen on their own; a single action
        // additionally needs the Ozon page, a readable counter, the intake
        // heading and the main navigation entry.
        var recognized = manual && damage ||
            (manual || damage) && ozon && foundCount.HasValue &&
            visible.Any(r => IsIntakeHeading(r.Text)) && visible.Any(r => Is(r.Text, "Главная"));
        if (!recognized)
            return unknown;

        // Returned whenever the intake screen is confirmed but its rows cannot be read
        // unambiguously.
        var unresolved = new CellDetection(CellObservationMode.OzonIntake, Array.Empty<CellObservation>(), null);

        var numbers = visible
            .Select(r => (Region: r, Match: CellPattern().Match(r.Text.Trim())))
            .Where(r => r.Match.Success)
            .Select(r => (r.Region, Cell: r.Match.Groups[1].Value.Equals("Возврат", StringComparison.OrdinalIgnoreCase) ? "Возврат-" + r.Match.Groups[2].Value : r.Match.Groups[1].Value + "-" + r.Match.Groups[2].Value))
            .ToArray();
        var codes = visible
            .Select(r => (Region: r, Code: TryProductCode(r.Text)))
            .Where(r => r.Code is not null)
            .ToArray();
        var timestamps = visible
            .Select(r => (Region: r, Time: TryReadTimestamp(r.Text)))
            .Where(r => r.Time is not null)
            .ToArray();
        var edits = visible.Where(r => Is(r.Text, EditCell)).ToArray();
        if (numbers.Length == 0 && edits.Length == 0)
        {
            // With no cells and no actions, the intake counts as empty only if the counter reads 0
            // or the empty-intake text is visible. A null counter compares unequal to 0, so it
            // alone is not enough.
            if (foundCount != 0 && !visible.Any(r => Is(r.Text, EmptyIntake)))
                return unresolved;
            return new CellDetection(CellObservationMode.OzonIntake, Array.Empty<CellObservation>(), foundCount);
        }

        var rows = new List<(CellTextRegion Edit, CellObservation Observation)>();
        var ambiguousEdit = new List<CellTextRegion>();
        foreach (var edit in edits)
        {
            // Every label above this edit must name the same cell; the topmost one anchors the
            // row.
            var candidates = numbers.Where(r => IsCellAboveEdit(r.Region, edit)).ToArray();
            if (candidates.Length == 0) { ambiguousEdit.Add(edit); continue; }
            if (candidates.Any(r => r.Cell != candidates[0].Cell)) return unresolved;
            var cell = candidates.MinBy(r => r.Region.Y);
            var productCandidates = codes.Where(r => IsProductInRow(r.Region, cell.Region, edit));
            // Two distinct values are enough to prove a conflict, which fails the whole detection.
            // If no code is found, the row gets a null code.
            var productValues = productCandidates.Select(r => r.Code!).Distinct(StringComparer.Ordinal).Take(2).ToArray();
            if (productValues.Length > 1) return unresolved;
            // Unlike codes, conflicting timestamps only leave the row's time null.
            var timestampValues = timestamps
                .Where(r => IsProductInRow(r.Region, cell.Region, edit))
                .Select(r => r.Time)
                .Distinct()
                .Take(2)
                .ToArray();
            var candidateObservation = new CellObservation(
                cell.Cell,
                productValues.SingleOrDefault(),
                timestampValues.Length == 1 ? timestampValues[0] : null);
            // A repeated read of the same action must produce an equal observation. A different
            // action on the same line is treated as ambiguous.
            var existing = rows.FindIndex(row => SameAction(row.Edit, edit));
            if (existing < 0)
            {
                if (rows.Any(other => SameLine(other.Edit, edit)))
                    return unresolved;
                rows.Add((edit, candidateObservation));
            }
            else if (rows[existing].Observation != candidateObservation)
                return unresolved;
        }

        // At least one complete row is required, and a readable counter must not
        // report fewer filled cells than the complete rows found.
        if (rows.Count == 0 || foundCount < rows.Count)
            return unresolved;

        // A number without a matching anchored change action proves a card exists
        // at that cell, but its action is absent or occluded.
        ambiguousEdit.AddRange(numbers.Where(number => !rows.Any(row => row.Observation.Cell == number.Cell && IsCellAboveEdit(number.Region, row.Edit))).Select(number => number.Region));
        // Unmatched labels or actions are tolerated only as a partly visible card at the bottom.
        // This needs a counter above the row count, with every leftover lying below the last edit
        // and overlapping it horizontally. For example, a counter of 3 with 2 rows and one label
        // underneath returns those 2 rows.
        if (ambiguousEdit.Count > 0)
        {
            var lastEdit = rows.MaxBy(row => row.Edit.Y).Edit;
            if (foundCount is not { } expected || expected <= rows.Count || ambiguousEdit.Any(region =>
                    region.Y < lastEdit.Y + lastEdit.Height || !HorizontallyOverlaps(region, lastEdit)))
                return unresolved;
        }

        // Rows are reported top to bottom by the position of their edit action.
        return new CellDetection(CellObservationMode.OzonIntake,
            rows.OrderBy(r => r.Edit.Y).Select(r => r.Observation).ToArray(), foundCount);
    }

    /// <summary>
    /// Example: a cell with Y=100 and height 20, and an edit with height 20, needs the edit's Y
    /// between 116 and 180.
    /// </summary>
    private static bool IsCellAboveEdit(CellTextRegion cell, CellTextRegion edit)
    {
        // The icon belongs to the number exactly one card row above it. Require
        // horizontal overlap and a bounded vertical gap so separate columns or a
        // distant number cannot bind to the wrong edit control.
        return cell.Y < edit.Y && edit.Y - cell.Y >= cell.Height * 0.8 &&
            edit.Y - cell.Y <= (cell.Height + edit.Height) * 2 && HorizontallyOverlaps(cell, edit);
    }
    /// <summary>
    /// The inequalities are strict, so boxes that only touch do not overlap.
    /// </summary>
    private static bool HorizontallyOverlaps(CellTextRegion first, CellTextRegion second) =>
        first.X < second.X + second.Width && second.X < first.X + first.Width;
    private static bool SameAction(CellTextRegion existing, CellTextRegion other) =>
        SameLine(existing, other) && HorizontallyOverlaps(existing, other);
    /// <summary>
    /// The tops must be closer than the smaller of the two heights.
    /// </summary>
    private static bool SameLine(CellTextRegion existing, CellTextRegion other) =>
        Math.Abs(existing.Y - other.Y) < Math.Min(existing.Height, other.Height);
    private static bool IsProductInRow(CellTextRegion code, CellTextRegion cell, CellTextRegion edit) =>
        // The product text lies left of the cell label, vertically between half a
        // label above the cell and the middle of the edit action.
        code.X + code.Width <= cell.X
        && code.Y + code.Height * 0.5 >= cell.Y - cell.Height * 0.5
        && code.Y + code.Height * 0.5 <= edit.Y + edit.Height * 0.5;

    /// <summary>
    /// A cell label is 1 to 3 digits or the return word, then one of three dash forms, then 1 to 3
    /// digits.
    /// </summary>
    [GeneratedRegex(@"^([0-9]{1,3}|Возврат)\s*[-‑–]\s*([0-9]{1,3})$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex CellPattern();
    [GeneratedRegex(@"^Найдено\s*:\s*([0-9]{1,6})$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex FoundCountPattern();
    /// <summary>
    /// A day number, one Cyrillic word and an HH:MM time; the month itself is validated by
    /// TryParseExact.
    /// </summary>
    [GeneratedRegex(@"^[0-9]{1,2}\s+[а-яё]+\s+[0-9]{2}:[0-9]{2}$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex TimestampPattern();
    /// <summary>
    /// ASCII letter and digit runs joined by single '.', '_', '/' or '-' characters, with no
    /// leading or trailing separator.
    /// </summary>
    [GeneratedRegex(@"^[A-Z0-9]+(?:[._/-][A-Z0-9]+)*$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex ProductCodePattern();
    /// <summary>
    /// The label words must be followed by a colon, '№' or whitespace; group 1 captures the value
    /// after them.
    /// </summary>
    [GeneratedRegex(@"^(?:ШК(?:\s+ТОВАРА)?|ШТРИХ[\s-]*КОД|БАРКОД|КОД\s+ТОВАРА|(?:НОМЕР|КОД)\s+ОТПРАВЛЕНИЯ)(?:\s*[:№]\s*|\s+)(.+)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex ProductCodeLabel();
}
