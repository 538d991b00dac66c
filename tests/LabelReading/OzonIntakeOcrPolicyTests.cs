using System.Drawing;
using PelsaLio.Agent;

namespace PelsaLio.Tests.LabelReading;

public class OzonIntakeOcrPolicyTests
{
    private static OcrWordBox W(string text, double x, double y, double width = 60, float confidence = 100, int line = 0)
        => new(text, x, y, width, 20, confidence, line);

    // Heading, tab and action above the counter; each row: time on the left, cell and «Изменить» far right.
    private static List<OcrWordBox> Page(string counter = "Найдено: 2", bool secondEdit = true)
    {
        // The counter is at y 140 and both rows are under it. Each cell sits 35 above its
        // «Изменить»: 205 against 240, and 285 against 320.
        var words = new List<OcrWordBox>
        {
            W("Приемка", 100, 20, 90), W("Главная", 100, 60, 80), W("Принять вручную", 100, 100, 160), W(counter, 100, 140, 100),
            W("5 марта 10:01", 190, 220, 150), W("12-3", 800, 205), W("Изменить", 800, 240, 80),
            W("5 марта 09:58", 190, 300, 150), W("7-1", 800, 285),
        };
        if (secondEdit) words.Add(W("Изменить", 800, 320, 80));
        return words;
    }

    [Fact]
    public void ReadTakesRowsUnderTheCounter()
    {
        var detection = OzonIntakeOcrPolicy.Read(Page(), 1920, 1080)!;

        Assert.Equal((CellObservationMode.OzonIntake, 2), (detection.Mode, detection.FoundCount));
        // The time "5 марта 10:01" becomes (5, 3, 10, 1): day, month, hour, minute. Rows keep
        // their order down the page.
        Assert.Equal(
            new[] { new CellObservation("12-3", null, new(5, 3, 10, 1)), new CellObservation("7-1", null, new(5, 3, 9, 58)) },
            detection.Cells);
    }

    [Fact]
    public void ReadZeroCounterIsAnEmptyIntake()
    {
        // Take(4) keeps only the heading, tab, action and counter, so no rows are left.
        var detection = OzonIntakeOcrPolicy.Read(Page("Найдено: 0").Take(4).ToList(), 1920, 1080)!;

        Assert.Equal((CellObservationMode.OzonIntake, 0), (detection.Mode, detection.FoundCount));
        Assert.Empty(detection.Cells);
        // Rows under a zero counter contradict it.
        Assert.Equal(CellObservationMode.OzonIntakeIncomplete, OzonIntakeOcrPolicy.Read(Page("Найдено: 0"), 1920, 1080)!.Mode);
    }

    [Fact]
    public void ReadRefusesAnIncompleteList()
    {
        // The second row lost its «Изменить»: one row is left, which cannot stand for the list.
        var detection = OzonIntakeOcrPolicy.Read(Page(secondEdit: false), 1920, 1080)!;

        Assert.Equal(CellObservationMode.OzonIntakeIncomplete, detection.Mode);
        // Skip(4) drops the counter. Without it there is no detection at all (null), not an
        // incomplete one.
        Assert.Null(OzonIntakeOcrPolicy.Read(Page().Skip(4).ToList(), 1920, 1080));
    }

    [Fact]
    public void DetailRegionsCoverTheCounterAndEachRowTime()
    {
        var regions = OzonIntakeOcrPolicy.DetailRegions(Page(), 1920, 1080);

        // The counter's region comes first, then one region per row time, in row order.
        Assert.Equal(new[] { true, false, false }, regions.Select(region => region.Counter));
        Assert.True(regions[0].Bounds.Contains(new Rectangle(100, 140, 100, 20)));
        Assert.True(regions[1].Bounds.Contains(new Rectangle(190, 220, 150, 20)));
        Assert.True(regions[2].Bounds.Contains(new Rectangle(190, 300, 150, 20)));
    }

    [Fact]
    public void ReadDetailJoinsOneConfidentLine()
    {
        var row = new OzonOcrRegion(new Rectangle(184, 202, 244, 50), false);
        OcrWordBox[] time = [W("5", 190, 222, 10), W("марта", 204, 222, 50), W("10", 258, 222, 16), W(":", 276, 222, 4), W("01", 282, 222, 16)];

        // "10", ":" and "01" join without spaces. The width 108 runs from x 190 to the last word's
        // right edge at 282 + 16 = 298.
        Assert.Equal(new OcrWordBox("5 марта 10:01", 190, 222, 108, 20, 100, 0), OzonIntakeOcrPolicy.ReadDetail(row, time));
        // One word below full confidence, or on a second line, voids the whole line.
        Assert.Null(OzonIntakeOcrPolicy.ReadDetail(row, [.. time[..4], time[4] with { Confidence = 60 }]));
        Assert.Null(OzonIntakeOcrPolicy.ReadDetail(row, [.. time[..4], time[4] with { Line = 1 }]));
        // The counter reads as «Найдено: 2» even though OCR gave no colon.
        Assert.Equal("Найдено: 2", OzonIntakeOcrPolicy.ReadDetail(row with { Bounds = new(91, 137, 145, 32), Counter = true },
            [W("Найдено", 100, 142, 70), W("2", 175, 142, 10)])?.Text);
    }
}
