using PelsaLio.Agent;

namespace PelsaLio.Tests.LabelReading;

public class BarcodeScanClassifierTests
{
    private const int Enter = 0x0D;

    // Feeds digit keys (or the given keys) at the given interval and returns the Enter's verdict.
    private static bool Scan(int interval, params int[] keys)
    {
        var classifier = new BarcodeScanClassifier();
        // With no keys given, the digit keys 0x30 to 0x39 are fed.
        if (keys.Length == 0) keys = Enumerable.Range(0x30, 10).ToArray();
        long time = 0;
        // No key before Enter may give a verdict; only the Enter decides.
        foreach (var key in keys) Assert.False(classifier.Observe(key, time += interval));
        return classifier.Observe(Enter, time + interval);
    }

    [Fact]
    public void FastBurstIsAScan() => Assert.True(Scan(30));

    [Fact]
    public void HumanTypingIsNot() => Assert.False(Scan(150));

    /// <summary>
    /// 0x10 is the Windows Shift key. It is skipped without breaking the burst.
    /// </summary>
    [Fact]
    public void ModifierInsideABurstIsIgnored() => Assert.True(Scan(20, 0x31, 0x32, 0x10, 0x41, 0x33, 0x34, 0x35));

    /// <summary>
    /// 0x09, the Windows Tab key, restarts the burst, so only the three digits after it count.
    /// </summary>
    [Fact]
    public void ResettingKeyStartsOver() => Assert.False(Scan(20, 0x31, 0x32, 0x33, 0x34, 0x35, 0x09, 0x36, 0x37, 0x38));
}
