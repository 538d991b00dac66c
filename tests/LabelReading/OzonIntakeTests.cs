using PelsaLio.Agent;

namespace PelsaLio.Tests.LabelReading;

public class OzonIntakeTests
{
    /// <summary>
    /// Every region is 20 high.
    /// </summary>
    private static CellTextRegion R(string text, double x, double y, double width = 60) => new(text, x, y, width, 20);

    // Two intake rows: the cell above its «Изменить», the code and the time to the left.
    private static List<CellTextRegion> IntakePage() =>
    [
        R("Принять вручную", 10, 100, 120), R("Зафиксировать повреждения", 140, 100, 200), R("Найдено: 2", 10, 130, 80),
        R("12-3", 400, 200), R("Изменить", 400, 230), R("ШК: 2037781100012", 100, 205, 200), R("5 марта 10:01", 100, 228, 150),
        R("7-1", 400, 280), R("Изменить", 400, 310), R("ШК: 2037781100099", 100, 285, 200), R("5 марта 09:58", 100, 308, 150),
    ];

    /// <summary>
    /// Every row is dated 5 March; the time defaults to 09:58.
    /// </summary>
    private static CellObservation Row(string cell, string? code = null, int hour = 9, int minute = 58) =>
        new(cell, code, new OzonIntakeTime(5, 3, hour, minute));

    private static CellDetection Intake(int? found, params CellObservation[] rows) => new(CellObservationMode.OzonIntake, rows, found);

    [Fact]
    public void DetectReadsIntakeRows()
    {
        var detection = OzonIntakeCellParser.Detect(IntakePage())!;

        Assert.Equal(CellObservationMode.OzonIntake, detection.Mode);
        Assert.Equal(2, detection.FoundCount);
        // The code comes from the "ШК: " text on the row, with the prefix stripped.
        Assert.Equal(new[] { Row("12-3", "2037781100012", 10, 1), Row("7-1", "2037781100099") }, detection.Cells);
    }

    [Fact]
    public void DetectRefusesOzonPageWithoutIntakeAndAmbiguousRow()
    {
        // The same page gives null alone but OzonUnavailable once a zero-size title region is
        // present, so that region decides the mode.
        Assert.Null(OzonIntakeCellParser.Detect([R("Главная", 10, 10)]));

        var other = OzonIntakeCellParser.Detect([new("Турбо ПВЗ — Google Chrome", 0, 0, 0, 0), R("Главная", 10, 10)])!;
        Assert.Equal(CellObservationMode.OzonUnavailable, other.Mode);
        Assert.Empty(other.Cells);

        // A second product code beside the first row: the row is not told apart, nor is the page.
        var ambiguous = OzonIntakeCellParser.Detect([.. IntakePage(), R("ШК: 4600000000001", 100, 185, 200)])!;
        // The page stays in intake mode, but with no count and no cells, so nothing can be
        // selected from it.
        Assert.Equal((CellObservationMode.OzonIntake, null), (ambiguous.Mode, ambiguous.FoundCount));
        Assert.Empty(ambiguous.Cells);
    }

    [Fact]
    public void SelectChangeFindsOneNewGenericRow()
    {
        var before = new CellDetection(CellObservationMode.Generic, [new("A-1", null, null), new("B-2", null, null)]);

        // Exactly one new cell is a change; two new cells are ambiguous and give null.
        Assert.Equal("C-3", before.SelectChange(before with { Cells = [.. before.Cells, new("C-3", null, null)] })?.Cell);
        Assert.Null(before.SelectChange(before with { Cells = [.. before.Cells, new("C-3", null, null), new("D-4", null, null)] }));
    }

    [Fact]
    public void SelectChangeOzonFastPathNeedsCountAndScanTime()
    {
        // The count rises by exactly one, 2 to 3, and the new row's 10:01 lies within a minute of
        // the scan at 10:00:40.
        var before = Intake(2, Row("12-3"), Row("7-1", minute: 55));
        var after = Intake(3, Row("5-5", hour: 10, minute: 1), Row("12-3"), Row("7-1", minute: 55));
        var scan = new DateTime(2025, 3, 5, 10, 0, 40);

        Assert.Equal("5-5", before.SelectChange(after, "2037781100012", scan)?.Cell);
        // Five minutes later the time no longer matches. A count that jumps by two also fails.
        Assert.Null(before.SelectChange(after, "2037781100012", scan.AddMinutes(5)));
        Assert.Null(before.SelectChange(after with { FoundCount = 4 }, "2037781100012", scan));
        // Without the time only the product code could show the row, and these rows have none.
        Assert.Null(before.SelectChange(after, "2037781100012"));
    }

    [Fact]
    public void SelectChangeOzonFallsBackToTheScannedCode()
    {
        var before = Intake(null, Row("12-3", "2037781100099"));
        var after = Intake(null, Row("5-5", "2037781100012", 10, 1), Row("12-3", "2037781100099"));

        // With no count, the new row is found by the scanned code alone; a code on no row gives
        // null.
        Assert.Equal("5-5", before.SelectChange(after, "2037781100012")?.Cell);
        Assert.Null(before.SelectChange(after, "4600000000001"));
    }

    [Fact]
    public void SelectChangeComparesOnlyTheSameUsableMode()
    {
        var generic = new CellDetection(CellObservationMode.Generic, [new("A-1", null, null)]);
        var unavailable = new CellDetection(CellObservationMode.OzonUnavailable, [new("A-1", null, null)]);

        // A change is only sought within one mode, and never in OzonUnavailable, even when one
        // cell was added.
        Assert.Null(generic.SelectChange(Intake(1, Row("5-5"))));
        Assert.Null(unavailable.SelectChange(unavailable with { Cells = [.. unavailable.Cells, new("B-2", null, null)] }));
    }

    /// <summary>
    /// Against a scan at 10:00:40, minutes 09:59 to 10:01 match and 09:58 and 10:02 do not. The
    /// window is one whole minute either side of the scan's minute.
    /// </summary>
    [Theory]
    [InlineData(10, 1, true)]
    [InlineData(10, 0, true)]
    [InlineData(9, 59, true)]
    [InlineData(9, 58, false)]
    [InlineData(10, 2, false)]
    public void MatchesScanWithinAMinuteEitherSide(int hour, int minute, bool matches)
        => Assert.Equal(matches, new OzonIntakeTime(5, 3, hour, minute).MatchesScan(new DateTime(2025, 3, 5, 10, 0, 40)));

    /// <summary>
    /// The intake time has no year, so 23:59 on 31 December must still match a scan a minute later
    /// in the new year.
    /// </summary>
    [Fact]
    public void MatchesScanAcrossNewYear()
        => Assert.True(new OzonIntakeTime(31, 12, 23, 59).MatchesScan(new DateTime(2026, 1, 1, 0, 0, 20)));
}
