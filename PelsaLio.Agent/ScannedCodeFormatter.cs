namespace PelsaLio.Agent;

public static class ScannedCodeFormatter
{
    /// <summary>
    /// Drops whitespace and control characters (a scanner's trailing Enter, a pasted tab), so
    /// " 2037 781100012\r\n" prints as "2037781100012"; a code of only those characters becomes
    /// empty, which the test page treats as no code.
    /// </summary>
    public static string NormalizeForPrint(string? code) =>
        new((code ?? "").Where(c => !char.IsWhiteSpace(c) && !char.IsControl(c)).ToArray());
}
