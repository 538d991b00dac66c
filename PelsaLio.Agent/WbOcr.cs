/*
 * Matches a scanned numeric code against OCR word boxes from a screen image and reads a cell label
 * and an 11-digit product code from one card. Match checks the input, takes the top-left caption,
 * bounds its card horizontally, requires exactly one large confident number under the caption, and
 * checks that a line below it spells the scanned code. It then collects large 11-digit digit runs
 * and accepts only a single confident one, adding each step's findings or rejection reason to the
 * diagnostic text. WbOcrConfirmation then holds back a match until it stays unchanged over time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace PelsaLio.Agent;

public sealed record WbOcrMatch(string Cell, string ProductCode);

public static class WbOcrPolicy
{
    /// <summary>
    /// Same check with the diagnostic text thrown away.
    /// </summary>
    public static WbOcrMatch? Match(IReadOnlyList<OcrWordBox> words, string scannedCode, double imageWidth)
        => Match(words, scannedCode, imageWidth, out _);

    public static WbOcrMatch? Match(IReadOnlyList<OcrWordBox> words, string scannedCode, double imageWidth, out string diagnostic)
    {
        diagnostic = $"Код сканера: {scannedCode}\nСлов OCR: {words.Count}; ширина: {imageWidth}\n";
        // The scanned code must be 5 to 32 ASCII digits, and the width must be finite and
        // positive.
        if (scannedCode.Length is < 5 or > 32 || !scannedCode.All(char.IsAsciiDigit) || !double.IsFinite(imageWidth) || imageWidth <= 0)
        {
            diagnostic += "Отказ: формат кода или размер экрана.";
            return null;
        }
        // Boxes must have a finite, positive size and lie inside the image width; Y has no upper
        // limit.
        var valid = words.Where(w => double.IsFinite(w.X) && double.IsFinite(w.Y) && double.IsFinite(w.Width) && double.IsFinite(w.Height)
            && w.Width > 0 && w.Height > 0 && w.X >= 0 && w.Y >= 0 && w.X + w.Width <= imageWidth).ToArray();
        var captions = valid.Where(w => w.Confidence >= 75 && SplitCellLabelParser.IsCaption(w.Text)).OrderBy(w => w.Y).ThenBy(w => w.X).ToArray();
        if (captions.Length == 0) { diagnostic += "Отказ: подпись Ячейка не найдена с уверенностью >=75%."; return null; }
        // Captions within two caption heights of the topmost one form its row, so sameRow always
        // holds at least captions[0]; the leftmost is the card's caption and the next one to its
        // right ends the card.
        var sameRow = captions.Where(w => Math.Abs(w.Y - captions[0].Y) <= captions[0].Height * 2).OrderBy(w => w.X).ToArray();
        var caption = sameRow[0];
        var left = Math.Max(0, caption.X - caption.Height * 2);
        // Example: caption X=100, H=20, width 1000, no neighbour gives left=60 and right=min(1000,
        // 450)=450.
        var right = sameRow.Length > 1 ? sameRow[1].X - caption.Height * 2 : Math.Min(imageWidth, caption.X + imageWidth * 0.35);
        // With H=20 the card must be at least 100 wide.
        if (right - left < caption.Height * 5) { diagnostic += "Отказ: границы карточки слишком узкие."; return null; }
        var card = valid.Where(w => w.X >= left && w.X + w.Width < right).ToArray();
        diagnostic += $"Карточка X={left:F0}..{right:F0}; подпись H={caption.Height:F0}\n";
        diagnostic += string.Join("\n", card.Where(w => w.Text.Any(char.IsAsciiDigit)).Take(32)
            .Select(w => $"{w.Text[..Math.Min(w.Text.Length, 40)]} | {w.Confidence:F0}% | X{w.X:F0} Y{w.Y:F0} H{w.Height:F0} L{w.Line}")) + "\n";
        // With H=20 the cell number must start 14 to 100 below the caption, lie within 40 of its
        // X, and be 40 to 180 tall.
        var numbers = card.Where(w => SplitCellLabelParser.IsNumber(w.Text) && Math.Abs(w.X - caption.X) <= caption.Height * 2
            && w.Y >= caption.Y + caption.Height * 0.7 && w.Y <= caption.Y + caption.Height * 5
            && w.Height >= caption.Height * 2 && w.Height <= caption.Height * 9).ToArray();
        if (numbers.Length != 1 || numbers[0].Confidence < 85)
        {
            diagnostic += $"Отказ: кандидатов ячейки {numbers.Length}, требуется один с уверенностью >=85%.";
            return null;
        }
        var cell = numbers[0];
        // Only words below the cell number are searched, grouped by OCR line and ordered by X.
        if (!card.Where(w => w.Y > cell.Y + cell.Height).GroupBy(w => w.Line).Any(line => MatchesCode(line.OrderBy(w => w.X).ToArray(), scannedCode))) { diagnostic += "Отказ: код сканера не совпал с OCR текущей карточки (порог 85%)."; return null; }

        var codes = new List<string>();
        // Keeps a run only if it has exactly 11 digits; a low-confidence run is stored as "?", so
        // it still counts but blocks acceptance.
        void Close(ref string digits, ref bool confident)
        {
            if (digits.Length == 11) codes.Add(confident ? digits : "?");
            digits = "";
            confident = true;
        }
        foreach (var line in card.Where(w => w.Y > cell.Y + cell.Height).GroupBy(w => w.Line))
        {
            var digits = ""; bool confident = true; OcrWordBox? previous = null;
            foreach (var word in line.OrderBy(w => w.X))
            {
                var isDigit = word.Text.Length > 0 && word.Text.All(char.IsAsciiDigit);
                var large = word.Height >= caption.Height * 1.5;
                // A run breaks on a non-digit, on a word under 1.5 caption heights, on a gap over
                // two word heights, or on a vertical shift over half a word height.
                if (!isDigit || !large || (previous is not null && (word.X - previous.X - previous.Width > word.Height * 2 || Math.Abs(word.Y - previous.Y) > word.Height * 0.5))) Close(ref digits, ref confident);
                if (isDigit && large) { digits += word.Text; confident &= word.Confidence >= 85; }
                // Only words inside a run serve as the neighbour for the gap checks.
                previous = isDigit && large ? word : null;
            }
            // Ends the run still open at the end of the line.
            Close(ref digits, ref confident);
        }
        diagnostic += codes.Count == 1 && codes[0] != "?" ? $"Принято: ячейка {cell.Text}, ШК {codes[0]}." : $"Отказ: крупных 11-значных кодов {codes.Count}; низкая уверенность: {codes.Contains("?")}.";
        // Accepts only when exactly one run was found and every word in it had at least 85%
        // confidence.
        return codes.Count == 1 && codes[0] != "?" ? new(cell.Text, codes[0]) : null;
    }

    /// <summary>
    /// Joins adjacent digit words and splits on a non-digit or a gap over two word heights; true if
    /// a run whose words all reach 85% equals the code exactly. Unlike the collector, it does not
    /// check word size or vertical offset.
    /// </summary>
    static bool MatchesCode(OcrWordBox[] line, string code)
    {
        var digits = "";
        var confident = true;
        OcrWordBox? previous = null;
        foreach (var word in line)
        {
            var isDigit = word.Text.Length > 0 && word.Text.All(char.IsAsciiDigit);
            if (!isDigit || previous is not null && word.X - (previous.X + previous.Width) > word.Height * 2)
            {
                if (confident && digits == code) return true;
                digits = "";
                confident = true;
            }
            if (isDigit)
            {
                digits += word.Text;
                confident &= word.Confidence >= 85;
            }
            previous = isDigit ? word : null;
        }
        return confident && digits == code;
    }
}

public sealed class WbOcrConfirmation
{
    /// <summary>
    /// The last match seen and the time it first appeared; a changed match restarts the timer.
    /// </summary>
    WbOcrMatch? _previous;
    long _firstSeen;

    /// <summary>Returns the match once the same read has stayed unchanged for at least 150 ms.</summary>
    public WbOcrMatch? Observe(WbOcrMatch? current, long milliseconds)
    {
        if (current is null) { _previous = null; return null; }
        // Records compare by value; a time earlier than the stored start also restarts the timer.
        if (current != _previous || milliseconds < _firstSeen)
        {
            _previous = current;
            _firstSeen = milliseconds;
            return null;
        }
        // Example: first seen at 1000, the match is returned from 1150 onward.
        return milliseconds - _firstSeen >= 150 ? current : null;
    }
}

public sealed record WbOcrRead(WbOcrMatch? Match, string? Error = null);
internal sealed record OzonOcrRead(CellDetection Detection, bool Retryable = false);
