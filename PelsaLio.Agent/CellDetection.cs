using System.Linq;

namespace PelsaLio.Agent;

/// <summary>
/// One observation of the intake grid: its mode, the rows read top to bottom
/// and, when known, the grid's own found-row count.
/// </summary>
public sealed record CellDetection(
    CellObservationMode Mode,
    IReadOnlyList<CellObservation> Cells,
    int? FoundCount = null)
{
    /// <summary>
    /// Returns the single row that is new in <paramref name="current"/>
    /// compared with this earlier observation, or <c>null</c> when no such
    /// row can be told apart.
    /// </summary>
    public CellObservation? SelectChange(CellDetection current, string scannedCode = "", DateTime? scannedAt = null)
    {
        if (Mode != current.Mode || Mode is CellObservationMode.OzonUnavailable or CellObservationMode.Form)
        {
            return null;
        }

        if (Mode != CellObservationMode.OzonIntake)
        {
            if (Cells.Count == 0)
            {
                return null;
            }
            // Take(2) is enough to tell one added row from several; several is treated as
            // ambiguous.
            var added = current.Cells
                .Where(row => !Cells.Any(previous => string.Equals(row.Cell, previous.Cell, StringComparison.OrdinalIgnoreCase)))
                .Take(2)
                .ToArray();
            return added.Length == 1 ? added[0] : null;
        }

        var first = current.Cells.FirstOrDefault();
        if (first is null || string.IsNullOrEmpty(first.Cell) || OzonIntakeCellParser.IsReturnCell(first.Cell))
        {
            return null;
        }

        string? code = OzonIntakeCellParser.NormalizeProductCode(scannedCode);
        // A top row with a parsed code belonging to another product is not this scan's row.
        if (first.ProductCode is not null && first.ProductCode != code)
        {
            return null;
        }

        bool prepended = ShowsOnePrependedRow(current);
        // Fast path: the grid's found count rose by exactly one, the top row's acceptance time
        // matches the scan, and the grid changed. Row continuity is also needed: either a clean
        // one-row prepend or at least two earlier rows surviving one position lower.
        if (scannedAt is { } scanTime
            && FoundCount is { } found
            && current.FoundCount == found + 1
            && first.AcceptedAt is { } accepted
            && accepted.MatchesScan(scanTime)
            && !Cells.SequenceEqual(current.Cells)
            && (prepended || ShowsSurvivingPrefix(current, 2)))
        {
            return first;
        }

        if (!prepended || first.ProductCode is null)
        {
            return null;
        }

        // Fallback without count or time: the scanned code must appear exactly once more than
        // before. With 2 earlier rows of that code, the current grid needs 3.
        int before = Cells.Count(row => row.ProductCode == code);
        if (current.Cells.Count(row => row.ProductCode == code) != before + 1)
        {
            return null;
        }
        // When the code was already present, the grid must have grown by exactly one row;
        // otherwise a scroll could fake the extra occurrence.
        if (before > 0 && current.Cells.Count != Cells.Count + 1)
        {
            return null;
        }
        // A row with this text was seen earlier without a product code, so the top row may be that
        // same row now parsed, not a new arrival.
        return Cells.Any(row => row.Cell == first.Cell && row.ProductCode is null)
            ? null
            : first;
    }

    /// <summary>True when <paramref name="current"/> shows exactly one row
    /// put in front of the rows seen before.</summary>
    private bool ShowsOnePrependedRow(CellDetection current)
    {
        if (Cells.Count == 0)
        {
            return current.Cells.Count == 1;
        }
        int shifted = current.Cells.Count - 1;
        // The current grid has one extra row in front. The earlier rows may keep all of them, or
        // lose the last one off the bottom: 5 earlier rows allow 5 or 6 current rows.
        if (shifted == 0 || shifted < Cells.Count - 1 || shifted > Cells.Count)
        {
            return false;
        }
        return ShowsSurvivingPrefix(current, shifted);
    }

    /// <summary>True when the earlier rows reappear one position lower in
    /// <paramref name="current"/>, at least <paramref name="minimumRows"/> of them.</summary>
    private bool ShowsSurvivingPrefix(CellDetection current, int minimumRows)
    {
        int compared = Math.Min(Cells.Count, current.Cells.Count - 1);
        if (compared < minimumRows)
        {
            return false;
        }
        for (int index = 0; index < compared; index++)
        {
            if (Cells[index] != current.Cells[index + 1])
            {
                return false;
            }
        }
        return true;
    }
}

/// <summary>A piece of recognised text and where it sits.</summary>
public sealed record CellTextRegion(
    string Text,
    double X,
    double Y,
    double Width,
    double Height);
