namespace PelsaLio.Agent;

/// <summary>One intake row: its cell, the product code when it is shown and the row's time.</summary>
public sealed record CellObservation(string Cell, string? ProductCode, OzonIntakeTime? AcceptedAt);

/// <summary>The minute Ozon shows on an intake row; the page gives no year and no seconds.</summary>
public readonly record struct OzonIntakeTime(int Day, int Month, int Hour, int Minute)
{
    private static readonly TimeSpan Window = TimeSpan.FromMinutes(1);

    /// <summary>
    /// True when the row's minute overlaps a minute on either side of the local scan time:
    /// Ozon stamps the row a moment after the scan, and the two clocks may differ a little.
    /// </summary>
    public bool MatchesScan(DateTime scanTime)
    {
        // The year is taken from the scan, one either side for a scan around New Year.
        for (int year = scanTime.Year - 1; year <= scanTime.Year + 1; year++)
        {
            if (Month is < 1 or > 12 || Day < 1 || Day > DateTime.DaysInMonth(year, Month)
                || Hour is < 0 or > 23 || Minute is < 0 or > 59) continue;
            var row = new DateTime(year, Month, Day, Hour, Minute, 0, scanTime.Kind);
            if (row + TimeSpan.FromMinutes(1) > scanTime - Window && row <= scanTime + Window) return true;
        }
        return false;
    }
}
