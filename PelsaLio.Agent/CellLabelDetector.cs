using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;

namespace PelsaLio.Agent;

/// <summary>One UI Automation read of a window: no detection when the window shows no known card.</summary>
public sealed record CellDetectionRead(CellDetection? Detection, bool Retryable, bool IsOzon);

/// <summary>
/// Reads the texts that a window exposes through UI Automation, with their screen rectangles,
/// and hands them to the Ozon intake parser or to the WB card's caption and number.
/// </summary>
public static class CellLabelDetector
{
    public static Task<CellDetectionRead> DetectAsync(nint window, CancellationToken ct) =>
        window == 0
            ? Task.FromResult(new CellDetectionRead(null, false, false))
            : Task.Run(() => Detect(window), ct);

    private static CellDetectionRead Detect(nint window)
    {
        List<CellTextRegion> regions;
        try { regions = ReadRegions(window); }
        catch (Exception error) when (
            error is InvalidOperationException or COMException or TimeoutException or ArgumentException)
        {
            // The window changed or closed while its tree was read (ElementNotAvailableException is an
            // InvalidOperationException): the next pass reads it again.
            return new CellDetectionRead(null, true, false);
        }
        bool ozon = regions.Any(region => OzonIntakeCellParser.IsOzon(region.Text));
        return OzonIntakeCellParser.Detect(regions) is { } intake
            ? new CellDetectionRead(intake, false, ozon)
            : new CellDetectionRead(DetectCard(regions), false, ozon);
    }

    private static List<CellTextRegion> ReadRegions(nint window)
    {
        var request = new CacheRequest();
        request.Add(AutomationElement.NameProperty);
        request.Add(AutomationElement.BoundingRectangleProperty);
        request.Add(ValuePattern.ValueProperty);
        using (request.Activate())
        {
            var root = AutomationElement.FromHandle(window);
            // The title has no place on the page; it only tells the parser which site is open.
            var regions = new List<CellTextRegion> { new(root.Cached.Name, 0, 0, 0, 0) };
            var visible = new PropertyCondition(AutomationElement.IsOffscreenProperty, false);
            foreach (AutomationElement element in root.FindAll(TreeScope.Descendants, visible))
            {
                var bounds = element.Cached.BoundingRectangle;
                Add(regions, element.Cached.Name, bounds);
                // The browser's address bar holds the page's address as its value.
                if (element.GetCachedPropertyValue(ValuePattern.ValueProperty, true) is string value)
                    Add(regions, value, bounds);
            }
            return regions;
        }
    }

    private static void Add(List<CellTextRegion> regions, string? text, Rect bounds)
    {
        // Only the texts that a parser looks at are kept; a page has thousands of others.
        if (string.IsNullOrWhiteSpace(text) || bounds.IsEmpty
            || !OzonIntakeCellParser.IsRelevant(text)
            && !SplitCellLabelParser.IsCaption(text) && !SplitCellLabelParser.IsNumber(text)) return;
        regions.Add(new CellTextRegion(text, bounds.X, bounds.Y, bounds.Width, bounds.Height));
    }

    /// <summary>The WB card: the number in large type under the top, leftmost «Ячейка» caption.</summary>
    internal static CellDetection? DetectCard(IReadOnlyList<CellTextRegion> regions)
    {
        var captions = regions
            .Where(region => region.Width > 0 && region.Height > 0 && SplitCellLabelParser.IsCaption(region.Text))
            .OrderBy(region => region.Y).ToArray();
        if (captions.Length == 0) return null;
        var caption = captions
            .Where(region => Math.Abs(region.Y - captions[0].Y) <= captions[0].Height * 2)
            .MinBy(region => region.X)!;
        var cells = regions
            .Where(region => SplitCellLabelParser.IsNumber(region.Text)
                && Math.Abs(region.X - caption.X) <= caption.Height * 2
                && region.Y >= caption.Y + caption.Height * 0.7
                && region.Y <= caption.Y + caption.Height * 5
                && region.Height > caption.Height)
            .Select(region => region.Text.Trim())
            .Distinct()
            .ToArray();
        return cells is [var cell]
            ? new CellDetection(CellObservationMode.Split, [new CellObservation(cell, null, null)])
            : null;
    }
}
