using PelsaLio.Agent;

namespace PelsaLio.Tests.LabelReading;

public class WbCardTests
{
    /// <summary>
    /// The product code is 11 digits.
    /// </summary>
    private const string Code = "12345678901";

    // The caption, the big cell number under it and the big product code lower down.
    private static List<OcrWordBox> Card(params OcrWordBox[] more) =>
    [
        new("Ячейка", 100, 100, 60, 20, 100, 0), new("123", 100, 130, 60, 60, 100, 1),
        new(Code, 100, 220, 200, 32, 100, 2), .. more,
    ];

    [Fact]
    public void MatchAcceptsTheScannedCard()
    {
        Assert.Equal(new WbOcrMatch("123", Code), WbOcrPolicy.Match(Card(), Code, 1000, out var diagnostic));
        Assert.Contains("Принято: ячейка 123", diagnostic);
    }

    [Fact]
    public void MatchRefusesAnotherCodeOrTwoCodes()
    {
        Assert.Null(WbOcrPolicy.Match(Card(), "99999999999", 1000, out var other));
        Assert.Contains("код сканера не совпал", other);

        // A second large 11-digit code makes the card ambiguous, and the diagnostic gives how many
        // there were.
        Assert.Null(WbOcrPolicy.Match(Card(new OcrWordBox("55555555555", 100, 270, 200, 32, 100, 3)), Code, 1000, out var two));
        Assert.Contains("крупных 11-значных кодов 2", two);
    }

    [Fact]
    public void ConfirmationWaitsFor150MillisecondsOfTheSameMatch()
    {
        var confirmation = new WbOcrConfirmation();
        var match = new WbOcrMatch("123", Code);

        // The match must hold for 150 ms from first sight: 1149 is too early and 1150 is enough.
        // An equal copy (with { }) counts as the same match.
        Assert.Null(confirmation.Observe(match, 1000));
        Assert.Null(confirmation.Observe(match with { }, 1149));
        Assert.Equal(match, confirmation.Observe(match, 1150));
        // A different cell or a null restarts the wait, so at 1400 the match is only seen afresh.
        Assert.Null(confirmation.Observe(match with { Cell = "124" }, 1200));
        Assert.Null(confirmation.Observe(null, 1300));
        Assert.Null(confirmation.Observe(match, 1400));
    }

    [Fact]
    public void SplitLabelIsCaptionAndBigNumber()
    {
        // The caption may be padded, carry a colon and differ in case, but must be exactly the
        // word.
        Assert.True(SplitCellLabelParser.IsCaption(" ячейка: "));
        Assert.False(SplitCellLabelParser.IsCaption("Ячейки"));
        Assert.True(SplitCellLabelParser.IsNumber("123"));
        // An 11-digit product code is not a cell number, and neither is text with letters.
        Assert.False(SplitCellLabelParser.IsNumber(Code));
        Assert.False(SplitCellLabelParser.IsNumber("А-12"));

        // Through UI Automation: the leftmost card of the top row, its number under the caption.
        var detection = CellLabelDetector.DetectCard(
        [
            new("Ячейка", 500, 100, 60, 20), new("77", 500, 130, 60, 60),
            new("Ячейка", 100, 100, 60, 20), new("123", 100, 130, 60, 60), new("9", 100, 400, 60, 60),
        ]);
        // The card at x 100 beats the one at x 500; the "9" lower down is not taken as its number.
        Assert.Equal(CellObservationMode.Split, detection?.Mode);
        Assert.Equal("123", Assert.Single(detection!.Cells).Cell);
    }
}
