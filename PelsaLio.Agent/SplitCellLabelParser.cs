namespace PelsaLio.Agent;

/// <summary>The WB pick-up card shows the caption «Ячейка» with the cell number in large type under it.</summary>
public static class SplitCellLabelParser
{
    public static bool IsCaption(string text) =>
        string.Equals(text.Trim().TrimEnd(':'), "Ячейка", StringComparison.OrdinalIgnoreCase);

    public static bool IsNumber(string text) =>
        text.Trim() is { Length: >= 1 and <= 5 } value && value.All(char.IsAsciiDigit);
}
