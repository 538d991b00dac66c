namespace PelsaLio.Agent;

/// <summary>
/// Recognizes physical USB/Bluetooth barcode scanners from keyboard input cadence.
/// A human can type "12345678" and press Enter, so that pattern alone is not evidence
/// of a scanner. A scanner is a fast burst of character keys followed by Enter.
/// </summary>
public sealed class BarcodeScanClassifier
{
    internal const int EnterKey = 0x0D;
    internal const int BurstIdleMilliseconds = 180;

    private readonly List<long> _keyTimes = new();

    /// <summary>
    /// Returns true only on the Enter that ends a qualifying burst; every other key returns false.
    /// </summary>
    public bool Observe(int virtualKey, long timestampMilliseconds)
    {
        // A key continues the burst only if it arrives 0–180 ms after the previous one; a
        // timestamp going backwards starts over.
        var continuesExistingBurst = _keyTimes.Count > 0
            && timestampMilliseconds - _keyTimes[^1] is >= 0 and <= BurstIdleMilliseconds;

        if (virtualKey == EnterKey)
        {
            var isScannerBurst = continuesExistingBurst && IsScannerBurst(_keyTimes);
            _keyTimes.Clear();
            return isScannerBurst;
        }

        if (!IsScannerCharacterKey(virtualKey))
        {
            // Modifiers such as Shift are ignored so shifted scanner characters do not break a
            // burst; any other non-character key resets it.
            if (!IsModifierKey(virtualKey)) _keyTimes.Clear();
            return false;
        }

        if (!continuesExistingBurst) _keyTimes.Clear();
        _keyTimes.Add(timestampMilliseconds);
        // Keeps at most the last 128 timestamps, so very long bursts are judged on their tail.
        if (_keyTimes.Count > 128) _keyTimes.RemoveAt(0);
        return false;
    }

    public void Reset() => _keyTimes.Clear();

    public static bool IsModifierKey(int key) => key is 0x10 or 0x11 or 0x12
        or 0xA0 or 0xA1 or 0xA2 or 0xA3 or 0xA4 or 0xA5;

    private static bool IsScannerBurst(IReadOnlyList<long> times)
    {
        if (times.Count < 5) return false;
        var span = Math.Max(1, times[^1] - times[0]);
        // Needs at least 5 keys within 1.8 s averaging no more than 85 ms apart; 10 keys over 450
        // ms average 50 ms and qualify.
        return span <= 1_800 && (double)span / Math.Max(1, times.Count - 1) <= 85;
    }

    public static bool IsScannerCharacterKey(int key) =>
        key is >= 0x30 and <= 0x39
        or >= 0x41 and <= 0x5A
        or >= 0x60 and <= 0x69
        or 0x6A or 0x6B or 0x6D or 0x6E or 0x6F or 0xBA or 0xBB
        or 0xBD or 0xBE or 0xBF;
}
