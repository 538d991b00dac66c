/*
 * Checks text and key commands before input is applied, and orders input by sequence number.
 */
namespace PelsaLio.Protocol;

public static class ReliableInputPolicy
{
    public const int MaximumTextUnits = 4096;

    public static bool ValidText(string text)
    {
        // Text must be 1 to 4096 UTF-16 units, with no control characters other than tab, LF and
        // CR.
        if (text is not { Length: > 0 and <= MaximumTextUnits } || text.Any(c => char.IsControl(c) && c is not ('\t' or '\n' or '\r')))
            return false;

        return ValidSurrogates(text);
    }

    private static bool ValidSurrogates(string text)
    {
        for (var index = 0; index < text.Length; index++)
            if (char.IsHighSurrogate(text[index]))
            {
                if (++index >= text.Length || !char.IsLowSurrogate(text[index])) return false;
            }
            else if (char.IsLowSurrogate(text[index]))
            {
                return false;
            }

        return true;
    }

    /// <summary>
    /// Unknown commands yield an empty array.
    /// </summary>
    public static (int Code, bool Extended)[] Chord(string command) => command switch
    {
        "enter" => [(0x0D, false)],
        "keypad-enter" => [(0x0D, true)],
        "ctrl-v" => [(0xA2, false), (0x56, false)],
        "win-r" => [(0x5B, true), (0x52, false)],
        _ => []
    };
}

public sealed class InputSequenceGate
{
    public long Last { get; private set; }
    public bool Accept(long sequence)
    {
        // Only strictly increasing positive numbers pass; gaps are allowed. With Last at 5, 5 and
        // 6 fail only if 7 came first, since 7 passes and then 6 is rejected.
        if (sequence <= Last || sequence <= 0) return false;
        Last = sequence;
        return true;
    }

    public void Reset() => Last = 0;
}
