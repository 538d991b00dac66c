using PelsaLio.Agent;

namespace PelsaLio.Tests.LabelPrinting;

// The settings store, the health file and the automation share fixed files under the local data
// folder, so every test that writes them runs in this one collection.
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class LabelFiles
{
    public const string Name = "label files";
}

/// <summary>
/// This suite shares the LabelFiles collection with the listener tests. Both write the settings and
/// health files, so neither may run alongside the other.
/// </summary>
[Collection(LabelFiles.Name)]
public sealed class LabelPrintingStateTests
{
    [Fact]
    public async Task SettingsAreNormalizedAndSurviveSaveAndLoad()
    {
        // Each field here is out of range or untidy. Normalize trims the name and clamps width up
        // to 20, height down to 200, timeout down to 10000 and a negative delay to 0. The footer's
        // whitespace runs become single spaces and it is cut to 80 characters: "a b " plus 76 x's.
        var normalized = LabelPrintingSettingsStore.Normalize(new LabelPrintingSettings(
            PrinterName: "  XP-365B ", LabelWidthMillimeters: 10, LabelHeightMillimeters: 500,
            DetectionTimeoutMilliseconds: 20000, FooterText: "  a\n\tb " + new string('x', 100),
            PrintDelaySeconds: -5));
        Assert.Equal(
            new LabelPrintingSettings(false, "XP-365B", 20, 200, 10000, "a b " + new string('x', 76), 0),
            normalized);

        // These fields are not touched by Normalize, so changing them checks that the store writes
        // every field rather than only the normalized ones.
        var saved = normalized with { PrintDelaySeconds = 3, TestPagePrintEnabled = true, PrintProductCode = false };
        await LabelPrintingSettingsStore.SaveAsync(saved);
        Assert.Equal(saved, await LabelPrintingSettingsStore.LoadAsync());
    }

    [Fact]
    public void HealthKeepsOneFailureOnDiskUntilThePrinterRecovers()
    {
        // A repeat of the same printer and code must keep the very same record (Assert.Same) and
        // the copy on disk, so a repeated failure is not rewritten.
        LabelPrintingHealth.Failed("P1", "print_failed");
        var first = LabelPrintingHealth.Current!;
        LabelPrintingHealth.Failed("P1", "print_failed");
        Assert.Same(first, LabelPrintingHealth.Current);
        Assert.Equal(first, LabelPrintingHealth.Load());

        // A new code for the same printer replaces the record, and the new record has a new Id.
        LabelPrintingHealth.Failed("P1", "printer_unavailable");
        Assert.NotEqual(first.Id, LabelPrintingHealth.Current!.Id);

        // Another printer's recovery leaves the failure in place.
        LabelPrintingHealth.Recovered("P2");
        Assert.NotNull(LabelPrintingHealth.Load());
        // Only a recovery of the printer that failed clears both the current record and the file.
        LabelPrintingHealth.Recovered("P1");
        Assert.Null(LabelPrintingHealth.Current);
        Assert.Null(LabelPrintingHealth.Load());
    }
}

public sealed class LabelUsageLedgerTests
{
    [Fact]
    public void CountsConfirmedAndUnconfirmedJobsOncePerPrinter()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "label-usage.json");
        var ledger = new LabelUsageLedger(path);
        var changes = 0;
        ledger.Changed += () => changes++;
        ledger.Track("PelsaLio-label-a", "XP-365B", 7);
        ledger.Track("PelsaLio-label-b", "XP-365B", 8);
        var jobs = ledger.Snapshot().Jobs;
        Assert.Equal([7u, 8u], jobs.Select(j => j.JobId));

        ledger.Count(jobs[0], true);
        // A second poll before the release succeeds must not count the label again.
        ledger.Count(jobs[0], true);
        ledger.Count(jobs[1], false);
        ledger.Forget(jobs[0]);
        Assert.Equal(5, changes);

        // Read back from the file by another ledger, as another window would.
        var state = new LabelUsageLedger(path).Snapshot();
        Assert.Empty(state.Jobs);
        var usage = Assert.Single(state.Printers);
        Assert.Equal((LabelUsageLedger.PrinterId("XP-365B"), "XP-365B", 1L, 1), (usage.PrinterId, usage.PrinterName, usage.Printed, usage.Unconfirmed));
        Assert.Equal(state.SourceId, ledger.Snapshot().SourceId);
        Assert.True(Guid.TryParseExact(state.SourceId, "N", out _));
    }

    [Fact]
    public void PrinterIdIsStableAndFitsTheUploadRule()
    {
        var id = LabelUsageLedger.PrinterId("ZDesigner GK420d");
        Assert.Equal(id, LabelUsageLedger.PrinterId("ZDesigner GK420d"));
        Assert.NotEqual(id, LabelUsageLedger.PrinterId("XP-365B"));
        Assert.True(id.Length == 64 && id.All(Uri.IsHexDigit));
    }

    [Fact]
    public void UnreadableLedgerIsInvalidData()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "{ not json");
        Assert.Throws<InvalidDataException>(() => new LabelUsageLedger(path).Snapshot());
    }

    [Fact]
    public void ScannedCodeKeepsOnlyPrintableCharacters()
    {
        Assert.Equal("2037781100012", ScannedCodeFormatter.NormalizeForPrint(" 2037 781100012\r\n"));
        Assert.Equal("", ScannedCodeFormatter.NormalizeForPrint("\t \n"));
    }

    [Fact]
    public void PrintDelayStaysInTheSettingsRange()
    {
        Assert.Equal(TimeSpan.Zero, PrintDelayPolicy.Duration(-5));
        Assert.Equal(TimeSpan.FromSeconds(3), PrintDelayPolicy.Duration(3));
        Assert.Equal(TimeSpan.FromSeconds(600), PrintDelayPolicy.Duration(9000));
    }
}
