/*
 * Adjusts a frame width and quality from round-trip time readings. Both start at their clamped
 * ceilings. A slow reading cuts them at once. A long run of fast readings raises them again in
 * small steps. Callers pass each measurement to Observe and read Width and Quality afterwards.
 */
namespace PelsaLio.Protocol;

public sealed class AdaptiveFrameBudget
{
    private readonly int _maximumWidth;
    private readonly int _maximumQuality;
    /// <summary>
    /// Counts consecutive fast readings. Every reading that is not fast resets it.
    /// </summary>
    private int _healthy;

    public AdaptiveFrameBudget(int maximumWidth, int maximumQuality)
    {
        _maximumWidth = maximumWidth;
        _maximumQuality = maximumQuality;
        Width = Math.Clamp(_maximumWidth, 800, 3840);
        Quality = Math.Clamp(_maximumQuality, 30, 90);
    }

    public int Width { get; private set; }
    public int Quality { get; private set; }

    public void Observe(int roundTripMilliseconds)
    {
        if (roundTripMilliseconds > 250)
        {
            Width = Math.Max(800, Width * 4 / 5);
            // At 1920 wide, this gives 1536, then 1228, bottoming at 800. The quality floor is 35,
            // or the clamped maximum if that is below 35, so a maximum of 32 floors at 32.
            Quality = Math.Max(Math.Clamp(_maximumQuality, 30, 35), Quality - 5);
            _healthy = 0;
        }
        else if (roundTripMilliseconds > 0 && roundTripMilliseconds < 90)
        {
            // It takes 90 fast readings in a row to earn one step of +80 width and +2 quality,
            // capped at the constructor's ceilings.
            if (++_healthy >= 90)
            {
                Width = Math.Min(Math.Clamp(_maximumWidth, 800, 3840), Width + 80);
                Quality = Math.Min(Math.Clamp(_maximumQuality, 30, 90), Quality + 2);
                _healthy = 0;
            }
        }
        else if (roundTripMilliseconds <= 0 || roundTripMilliseconds >= 90)
        {
            // Readings of zero or less, and those from 90 to 250 ms, break the fast streak without
            // shrinking anything.
            _healthy = 0;
        }
    }
}
