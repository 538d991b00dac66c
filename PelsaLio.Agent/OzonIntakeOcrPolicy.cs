/*
 * Turns OCR word boxes from a screenshot of an intake page into either rectangles to read more
 * closely or a list of cell observations, each with a timestamp. DetailRegions and Read both drop
 * boxes that fall outside the image and merge neighbouring words into spans with ReadSpans. They
 * then anchor on a "Приемка"/"Приёмка" heading above a "Главная" tab, with a "Принять вручную" or
 * "Зафиксировать повреждения" action below it, and find every other element by its position
 * relative to these markers. ReadDetail checks the one line of words recognised inside a single
 * region and returns it as a normalised counter or timestamp. Read pairs each timestamp with an
 * error label, or with an "Изменить" link and its cell label, and returns the incomplete result
 * whenever the evidence is ambiguous or contradicts the counter.
 */
using System.Drawing;
using System.Globalization;
using System.Text.RegularExpressions;

namespace PelsaLio.Agent;

internal static partial class OzonIntakeOcrPolicy
{
    /// <summary>
    /// Shared result for rejected readings: incomplete mode, no observations and a null count.
    /// </summary>
    private static readonly CellDetection Incomplete = new(CellObservationMode.OzonIntakeIncomplete, Array.Empty<CellObservation>(), null);
    /// <summary>
    /// Minimum OCR confidences: labels and error words use 72, actions 48, "Изменить" links 38, and
    /// any text carrying a number (the counter, timestamps, numeric cell labels) 85.
    /// </summary>
    private const float LabelConfidence = 72f;
    private const float ActionConfidence = 48f;
    private const float EditConfidence = 38f;
    private const float NumberConfidence = 85f;

    /// <summary>
    /// Returns the empty list unless exactly one heading and tab pair has an action below the tab.
    /// Regions are placed relative to the heading, the first action, the cell labels on the right
    /// and the error words on the left.
    /// </summary>
    public static IReadOnlyList<OzonOcrRegion> DetailRegions(IReadOnlyList<OcrWordBox> words, int width, int height)
    {
        if (width <= 0 || height <= 0 || words.Count > 1600) return [];
        var visible = words.Where(word => IsInImage(word, width, height)).ToArray();
        var spans = ReadSpans(visible);
        var (headings, tabs, actions) = PageMarkers(spans);
        var header = headings
            .SelectMany(heading => tabs.Where(tab => IsHeadingAndTab(heading, tab)), (heading, tab) => (heading, tab))
            .Where(item => actions.Any(action => IsActionBelowTab(action, item.tab)))
            .ToArray();
        if (header.Length != 1) return [];
        var tab = header[0].tab;
        // The non-null assertion holds because the single header entry was kept only if at least
        // one action lies below its tab.
        var firstAction = actions.Where(action => IsActionBelowTab(action, tab)).MinBy(action => action.Y)!;
        // The right column starts 34% of the image width to the right of the heading.
        var right = header[0].heading.X + width * 0.34;
        var edits = spans.Where(box => box.X >= right && box.Y > firstAction.Y + firstAction.Height && Is(box.Text, "Изменить") && box.Confidence >= EditConfidence).ToArray();
        // A cell label counts only if exactly one "Изменить" link sits below it, and a digit word
        // touching it rules it out because the number may be cut off.
        var cells = spans
            .Where(box => box.X >= right && box.Y > firstAction.Y + firstAction.Height && box.Confidence >= LabelConfidence && CellPattern().IsMatch(box.Text)
                && !HasAdjacentDigits(box, visible))
            .Select(cell => (cell, edits: edits.Where(edit =>IsCellAboveEdit(cell, edit)).ToArray()))
            .Where(item => item.edits.Length == 1)
            .OrderBy(item => item.cell.Y)
            .ToArray();
        // Error words are searched in a left band from one heading height left of the heading to
        // 14% of the image width to its right.
        var errors = spans
            .Where(box => box.X >= header[0].heading.X - header[0].heading.Height && box.X < header[0].heading.X + width * 0.14
                && box.Y > firstAction.Y + firstAction.Height && box.Confidence >= LabelConfidence && IsError(box.Text))
            .ToArray();
        // Scale is the median cell height, taking the upper middle for even counts (heights 10,
        // 12, 14, 16 give index 2, so 14). With no cells it is 1.5 action heights.
        var scale = cells.Length > 0 ? cells.Select(item => item.cell.Height).Order().ElementAt(cells.Length / 2) : firstAction.Height * 1.5;
        var firstBoundary = cells.Length > 0 ? cells[0].cell.Y : firstAction.Y + scale * 8;
        // An error above the first cell moves the boundary up to 0.65 scale below that error's
        // top.
        if (errors.Length > 0) firstBoundary = Math.Min(firstBoundary, errors.Min(error => error.Y + scale * 0.65));
        var result = new List<OzonOcrRegion>();
        // Rounds outward with Floor and Ceiling, clamps to the image and silently drops rectangles
        // left with no area.
        void add(double x, double y, double w, double h, bool counter = false)
        {
            var rectangle = Rectangle.FromLTRB(Math.Max(0, (int)Math.Floor(x)), Math.Max(0, (int)Math.Floor(y)),
                Math.Min(width, (int)Math.Ceiling(x + w)), Math.Min(height, (int)Math.Ceiling(y + h)));
            if (rectangle is { Width: > 0, Height: > 0 }) result.Add(new OzonOcrRegion(rectangle, counter));
        }
        // The counter region comes first. With scale 20, heading X 100 and boundary 500 it spans x
        // 91 to 235.4 and y 432 to 463.2, which becomes Rectangle LTRB(91, 432, 236, 464).
        add(header[0].heading.X - scale * 0.45, firstBoundary - scale * 3.4, scale * 7.22, scale * 1.56, counter: true);
        // At most 12 cells and 12 errors get a region. Each cell region is a band 2.5 link heights
        // tall, ending 0.6 link heights below the top of its link and starting 4.2 scales right of
        // the heading.
        foreach (var (cell, cellEdits) in cells.Take(12))
        {
            var row = cellEdits[0];
            add(header[0].heading.X + scale * 4.2, row.Y - row.Height * 1.9, scale * 12.2, row.Height * 2.5);
        }
        foreach (var error in errors.Take(12))
            add(error.X - error.Height * 0.6, error.Y + error.Height * 2, error.Height * 16, error.Height * 2.65);
        // Distinct removes repeated regions using the region type's equality.
        return result.Distinct().ToArray();
    }

    /// <summary>
    /// Returns null unless all words, at most 24 of them, lie inside the region on one OCR line,
    /// and every word with a digit has at least 85 confidence.
    /// </summary>
    public static OcrWordBox? ReadDetail(OzonOcrRegion region, IReadOnlyList<OcrWordBox> words)
    {
        if (words.Count > 24) return null;
        var visible = words.Where(word => word.X >= region.Bounds.Left && word.Y >= region.Bounds.Top
            && IsInImage(word, region.Bounds.Right, region.Bounds.Bottom)).OrderBy(word => word.X).ToArray();
        if (visible.Length == 0 || visible.Length != words.Count || visible.Any(word => word.Line != visible[0].Line)) return null;
        var line = string.Join(' ', visible.Select(word => word.Text.Trim()));
        var numbers = visible.Where(box => box.Text.Any(char.IsAsciiDigit)).ToArray();
        if (numbers.Length == 0 || numbers.Any(box => box.Confidence < NumberConfidence)) return null;
        var match = CounterPattern().Match(line);
        // Counter regions must match the "Найдено" pattern. Other regions must parse as a
        // timestamp.
        if (region.Counter ? !match.Success : ReadTimestamp(line) is null) return null;
        var x = visible[0].X;
        var y = visible.Min(box =>box.Y);
        // Counter text is rebuilt as "Найдено: N". Timestamp text has spaces around its colons
        // closed, so "12 : 30" becomes "12:30". The box is the union of the words, and its
        // confidence is the weakest digit-bearing word.
        return new OcrWordBox(region.Counter ? "Найдено: " + match.Groups[1].Value : ClockSeparator().Replace(line, "$1:$2"), x, y,
            visible.Max(box => box.X + box.Width) - x, visible.Max(box =>box.Y + box.Height) - y,
            numbers.Min(box => box.Confidence), visible[0].Line);
    }

    /// <summary>
    /// Returns null when no single trustworthy counter is found. It returns the incomplete result
    /// when rows cannot be matched without doubt, and otherwise the rows read above the first
    /// unmatched element.
    /// </summary>
    public static CellDetection? Read(IReadOnlyList<OcrWordBox> words, int width, int height)
    {
        if (width <= 0 || height <= 0 || words.Count > 1600) return null;
        var visible = words.Where(word => IsInImage(word, width, height)).ToArray();
        var spans = ReadSpans(visible);
        var (headings, tabs, actions) = PageMarkers(spans);
        // A counter is only accepted beside a header tab, with an action below the tab and above
        // the counter. Coalesce merges repeats of the same number at one place that appear as both
        // single words and joined spans.
        var counters = Coalesce(spans
            .Select(box => (box, match: CounterPattern().Match(box.Text)))
            .Where(value => value.match.Success && headings.Any(heading => tabs.Any(tab => IsIntakeHeader(heading, tab, value.box, actions)))),
            value => value.box, value => value.match.Groups[1].Value);
        // Exactly one counter is required, with at least 85 confidence and no touching digit word
        // that could extend its number.
        if (counters is not [{ box.Confidence: >= NumberConfidence } counter] || HasAdjacentDigits(counter.box, visible)) return null;
        if (!int.TryParse(counter.match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var foundCount)) return null;
        // Timestamps and error words are read from a column running from two counter heights left
        // of the counter to at least 14% of the width to its right. Cell labels and links are read
        // from 34% of the width onward, all below the counter.
        var left = counter.box.X - counter.box.Height * 2;
        var stampColumnRight = counter.box.X + Math.Max(counter.box.Height * 16, width * 0.14);
        var right = counter.box.X + width * 0.34;
        var belowCounter = spans.Where(box => box.Y >= counter.box.Y + counter.box.Height).ToArray();
        var stamps = belowCounter.Where(box => box.X >= left && box.X <= stampColumnRight).ToArray();
        var rightColumn = belowCounter.Where(box => box.X >= right).ToArray();
        var times = Coalesce(stamps.Select(box => (box, value: ReadTimestamp(box.Text))).Where(item => item.value is not null),
            item => item.box, item => item.value).OrderBy(item => item.box.Y).ToArray();
        var cellLabels = rightColumn.Select(box => (box, match: CellPattern().Match(box.Text))).Where(item => item.match.Success).ToArray();
        var edits = rightColumn.Where(box => Is(box.Text, "Изменить")).ToArray();
        var errors = stamps.Where(box => IsError(box.Text)).ToArray();
        // A count of zero is accepted only when the page shows no timestamps, labels, links or
        // errors at all.
        if (foundCount == 0)
            return times.Length + cellLabels.Length + edits.Length + errors.Length == 0
                ? new CellDetection(CellObservationMode.OzonIntake, Array.Empty<CellObservation>(), 0)
                : Incomplete;
        // The first timestamp must lie close under the counter. For height 1000 and counter height
        // 20 the limit is max(90, 200) = 200 pixels.
        if (times.Length == 0 || !StartsAtTop(counter.box, times[0].box, height)) return Incomplete;
        var used = new HashSet<OcrWordBox>();
        var rows = new List<(OcrWordBox box, CellObservation observation)>();
        foreach (var (stampBox, value) in times)
        {
            var stampEdits = edits.Where(box => IsEditForStamp(box, stampBox)).ToArray();
            var stampErrors = errors.Where(box => IsErrorForStamp(box, stampBox)).ToArray();
            // A timestamp with both a link and an error near it, or several of either, is skipped
            // rather than guessed.
            if (stampEdits.Length + stampErrors.Length > 1 || stampBox.Confidence < NumberConfidence
                || HasAdjacentDigits(stampBox, visible)) continue;
            // An error row yields an observation with an empty cell name.
            if (stampErrors is [{ Confidence: >= LabelConfidence } error] && used.Add(error)) rows.Add((stampBox, new CellObservation(string.Empty, null, value)));
            else if (stampEdits is [{ Confidence: >= EditConfidence } edit]
                && cellLabels.Where(cell => IsCellForStamp(cell.box, edit, stampBox)).ToArray() is [var cellLabel]
                && !HasAdjacentDigits(cellLabel.box, visible))
            {
                // Matching is case-insensitive, so the "Возврат" kind is rewritten in this exact
                // spelling. Numeric kinds keep their digits, and the name becomes kind, hyphen,
                // number.
                var kind = Is(cellLabel.match.Groups[1].Value, "Возврат") ? "Возврат" : cellLabel.match.Groups[1].Value;
                if (Is(cellLabel.match.Groups[1].Value, "Возврат") ? cellLabel.box.Confidence < LabelConfidence
                    : cellLabel.box.Confidence < NumberConfidence) continue;
                // A label or link already claimed by an earlier timestamp means the rows overlap,
                // so the whole reading is rejected.
                if (!used.Add(cellLabel.box) || !used.Add(edit)) return Incomplete;
                rows.Add((stampBox, new CellObservation(kind + "-" + cellLabel.match.Groups[2].Value, null, value)));
            }
        }
        // The top timestamp must itself form a row, and there can be no more rows than the counter
        // states.
        if (rows.Count == 0 || rows.Count > foundCount || rows[0].box != times[0].box) return Incomplete;
        // Finds the highest element not used by any row, whether a timestamp, label, link or
        // error.
        var fragment = times.Select(item => item.box).Except(rows.Select(row => row.box)).Concat(cellLabels.Select(cell => cell.box)
            .Concat(edits).Concat(errors).Where(box => !used.Contains(box))).MinBy(box => box.Y);
        if (fragment is not null)
        {
            // Rows below that element are dropped, and at least two rows must remain, fewer than
            // the count.
            rows = rows.TakeWhile(row => row.box.Y + row.box.Height <= fragment.Y).ToList();
            if (rows.Count < 2 || rows.Count >= foundCount) return Incomplete;
        }
        return new CellDetection(CellObservationMode.OzonIntake, rows.Select(row => row.observation).ToArray(), foundCount);
    }

    /// <summary>
    /// A box qualifies only if it has 1 to 88 characters, a finite confidence and a positive size,
    /// and lies fully within the given width and height.
    /// </summary>
    private static bool IsInImage(OcrWordBox word, int width, int height)
        => word.Text.Length is > 0 and <= 88 && float.IsFinite(word.Confidence)
            && word.Width > 0 && word.Height > 0 && word.X >= 0 && word.Y >= 0
            && word.X + word.Width <= width && word.Y + word.Height <= height;

    private static bool Is(string text, string label) => string.Equals(text, label, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Candidates are visited from highest confidence down. One is kept unless an accepted
    /// candidate has an equal key and overlaps it per SamePosition, so the most confident copy
    /// wins.
    /// </summary>
    private static T[] Coalesce<T, TKey>(IEnumerable<T> evidence, Func<T, OcrWordBox> boxOf, Func<T, TKey> keyOf)
    {
        var accepted = new List<T>();
        foreach (var candidate in evidence.OrderByDescending(item => boxOf(item).Confidence))
        {
            var box = boxOf(candidate);
            if (!accepted.Any(item => EqualityComparer<TKey>.Default.Equals(keyOf(item), keyOf(candidate))
                && SamePosition(boxOf(item), box))) accepted.Add(candidate);
        }
        return accepted.ToArray();
    }

    /// <summary>
    /// Two boxes are at the same position when they overlap horizontally and their vertical centres
    /// differ by at most 0.55 of the taller height.
    /// </summary>
    private static bool SamePosition(OcrWordBox a, OcrWordBox b)
        => a.X < b.X + b.Width && b.X < a.X + a.Width
            && Math.Abs(CenterY(a) - CenterY(b)) <= Math.Max(a.Height, b.Height) * 0.55;

    private static (OcrWordBox[] headings, OcrWordBox[] tabs, OcrWordBox[] actions) PageMarkers(OcrWordBox[] spans)
        => (spans.Where(box => box.Confidence >= LabelConfidence && (Is(box.Text, "Приемка") || Is(box.Text, "Приёмка"))).ToArray(),
            spans.Where(box => box.Confidence >= LabelConfidence && Is(box.Text, "Главная")).ToArray(),
            spans.Where(box => box.Confidence >= ActionConfidence && (Is(box.Text, "Принять вручную") || Is(box.Text, "Зафиксировать повреждения"))).ToArray());

    /// Join only bounded horizontal neighbours on one visual line.
    private static OcrWordBox[] ReadSpans(IReadOnlyList<OcrWordBox> words)
    {
        // Collapses internal whitespace, drops empty and exactly repeated boxes, and sorts by X so
        // the inner loop visits right-hand neighbours in order.
        var singles = words.Select(word => word with { Text = string.Join(' ', word.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)) })
            .Where(word => word.Text.Length > 0).DistinctBy(word => (word.Text, word.X, word.Y, word.Width, word.Height))
            .OrderBy(word => word.X).ToArray();
        var joined = new List<OcrWordBox>(singles);
        foreach (var first in singles)
        {
            var span = first;
            // Up to six later words whose centres lie within 0.48 of the taller height of the
            // first word's centre are tried. Each partial join is kept, so "Принять" and "Принять
            // вручную" both appear.
            foreach (var next in singles.Where(next => next.X > first.X
                && Math.Abs(CenterY(next) - CenterY(first)) <= Math.Max(first.Height, next.Height) * 0.48).Take(6))
            {
                var gap = next.X - (span.X + span.Width);
                // Joining stops at an overlap beyond 15% of the shorter height, or a gap over
                // twice the taller height. For example, "Принять" at X 100 and width 60 joins a
                // height-20 word at X 170, since the gap of 10 is at most 40.
                if (gap < -Math.Min(next.Height, first.Height) * 0.15) break;
                if (gap > Math.Max(first.Height, next.Height) * 2) break;
                var y = Math.Min(span.Y, next.Y);
                span = new OcrWordBox(span.Text + " " + next.Text, first.X, y, next.X + next.Width - first.X,
                    Math.Max(span.Y + span.Height, next.Y + next.Height) - y, Math.Min(span.Confidence, next.Confidence), first.Line);
                joined.Add(span);
            }
        }
        return joined.DistinctBy(span => (span.Text, span.X, span.Y, span.Width, span.Height)).ToArray();
    }

    private static bool IsIntakeHeader(OcrWordBox heading, OcrWordBox tab, OcrWordBox counter, OcrWordBox[] actions)
        => IsHeadingAndTab(heading, tab) && Math.Abs(tab.X - counter.X) < Math.Max(tab.Height, counter.Height) * 4
            && actions.Any(action => IsActionBelowTab(action, tab) && action.Y + action.Height < counter.Y);

    private static bool IsHeadingAndTab(OcrWordBox heading, OcrWordBox tab) => Math.Abs(heading.X - tab.X) < Math.Max(heading.Height, tab.Height) * 4 && heading.Y + heading.Height < tab.Y;
    private static bool IsActionBelowTab(OcrWordBox action, OcrWordBox tab) => action.Y > tab.Y + tab.Height && action.X >= tab.X - tab.Height * 2;

    private static OzonIntakeTime? ReadTimestamp(string text)
    {
        // Only text that starts with a digit and contains a colon goes on to the shared timestamp
        // reader, after its clock separators are normalised.
        if (text.Length <= 0 || !char.IsAsciiDigit(text[0]) || !text.Contains(':')) return null;
        return OzonIntakeCellParser.TryReadTimestamp(ClockSeparator().Replace(text, "$1:$2"));
    }

    /// <summary>
    /// Trailing dots, colons and exclamation marks are ignored when matching the three error words.
    /// </summary>
    private static bool IsError(string text)
        => Is(text.TrimEnd('.', ':', '!'), "Возврат") || Is(text.TrimEnd('.', ':', '!'), "Кредит") || Is(text.TrimEnd('.', ':', '!'), "Возмещение");

    private static double CenterY(OcrWordBox box) => box.Y + box.Height / 2;

    /// <summary>
    /// Looks for an all-digit word on the same line whose gap to the span lies between -0.15 and
    /// 0.65 of that word's height. Such a word suggests the span's number or label was split.
    /// </summary>
    private static bool HasAdjacentDigits(OcrWordBox span, OcrWordBox[] words) => words.Any(word =>
        word.Text.All(char.IsAsciiDigit) && Math.Abs(CenterY(span) - CenterY(word)) <= Math.Max(span.Height, word.Height) * 0.45
        && Math.Max(word.X - span.X - span.Width, span.X - word.X - word.Width) is var gap
        && gap >= -word.Height * 0.15 && gap <= word.Height * 0.65);

    private static bool StartsAtTop(OcrWordBox counter, OcrWordBox stamp, int height)
        => stamp.Y - counter.Y <= Math.Max(height * 0.09, counter.Height * 10);

    /// <summary>
    /// The error must sit above the stamp, within 2.2 times their combined heights vertically and
    /// 2.5 times horizontally.
    /// </summary>
    private static bool IsErrorForStamp(OcrWordBox error, OcrWordBox stamp)
        => error.Y < stamp.Y && stamp.Y - error.Y <= (error.Height + stamp.Height) * 2.2
            && Math.Abs(error.X - stamp.X) <= (error.Height + stamp.Height) * 2.5;

    /// <summary>
    /// The link's centre may be up to one stamp height above the stamp's centre, and at most 1.7
    /// combined heights below it. No horizontal check applies because the link is taken from the
    /// right column.
    /// </summary>
    private static bool IsEditForStamp(OcrWordBox edit, OcrWordBox stamp)
        => CenterY(edit) >= CenterY(stamp) - stamp.Height && CenterY(edit) - CenterY(stamp) <= (edit.Height + stamp.Height) * 1.7;

    /// <summary>
    /// The link must overlap the cell horizontally, with its centre at least 0.8 cell heights and
    /// at most 2.5 combined heights below the cell's centre.
    /// </summary>
    private static bool IsCellAboveEdit(OcrWordBox cell, OcrWordBox edit)
        => cell.X < edit.X + edit.Width && edit.X < cell.X + cell.Width && CenterY(edit) - CenterY(cell) >= cell.Height * 0.8
            && CenterY(edit) - CenterY(cell) <= (edit.Height + cell.Height) * 2.5;

    private static bool IsCellForStamp(OcrWordBox cell, OcrWordBox edit, OcrWordBox stamp)
        => IsCellAboveEdit(cell, edit) && CenterY(stamp) >= CenterY(cell) - cell.Height && CenterY(stamp) - CenterY(cell) <= (stamp.Height + cell.Height) * 2;

    /// <summary>
    /// Whole text only: "Найдено", then a colon or dot with optional spaces or just whitespace,
    /// then 1 to 6 digits captured as group 1.
    /// </summary>
    [GeneratedRegex(@"^Найдено(?:\s*[:.]\s*|\s+)([0-9]{1,6})$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex CounterPattern();

    /// <summary>
    /// Group 1 is 1 to 3 digits or "Возврат" and group 2 is 1 to 3 digits, joined by a hyphen,
    /// non-breaking hyphen, en dash or minus sign.
    /// </summary>
    [GeneratedRegex(@"^([0-9]{1,3}|Возврат)\s*[-‑–−]\s*([0-9]{1,3})$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex CellPattern();

    [GeneratedRegex(@"([0-9]{2})\s*:\s*([0-9]{2})", RegexOptions.CultureInvariant)]
    private static partial Regex ClockSeparator();
}
