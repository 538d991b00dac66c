/*
 * Length and character checks for device names, chat messages and notices.
 */
namespace PelsaLio.Protocol;

public static class SessionText
{
    public static bool IsValidDeviceName(string name)
        => name != null && name.Trim().Length is >= 2 and <= 80 && !name.Any(char.IsControl);

    public static bool IsValidChat(string text)
        => !string.IsNullOrWhiteSpace(text) && text.Length <= 2_000
           && !text.Any(character => char.IsControl(character)
                                     && character is not ('\n' or '\r' or '\t'));

    /// <summary>
    /// Applies the same rule as chat, but with a length limit the caller supplies.
    /// </summary>
    public static bool IsValidNotice(string text, int maximumLength)
        => !string.IsNullOrWhiteSpace(text) && text.Length <= maximumLength
           && !text.Any(character => char.IsControl(character)
                                     && character is not ('\n' or '\r' or '\t'));
}
