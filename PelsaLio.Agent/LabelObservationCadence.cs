namespace PelsaLio.Agent;

/// <summary>
/// Chooses the observation interval: a short burst interval while any scan is pending,
/// the normal interval otherwise.
/// </summary>
public sealed class LabelObservationCadence
{
    const int BurstIntervalMilliseconds = 50;
    internal const int NormalIntervalMilliseconds = 200;

    int _pendingScans;

    /// <summary>
    /// Any pending scan switches to the 50 ms interval. With none pending the interval is 200 ms.
    /// </summary>
    public int IntervalMilliseconds =>
        Volatile.Read(ref _pendingScans) > 0 ? BurstIntervalMilliseconds : NormalIntervalMilliseconds;

    public int ScanStarted()
    {
        return Interlocked.Increment(ref _pendingScans);
    }

    public void ScanFinished()
    {
        // Each ScanStarted call must be matched by exactly one ScanFinished call, or the interval
        // stays in burst.
        Interlocked.Decrement(ref _pendingScans);
    }
}
