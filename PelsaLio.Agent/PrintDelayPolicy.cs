namespace PelsaLio.Agent;

public static class PrintDelayPolicy
{
    /// <summary>The pause before a label is queued, within the settings' range of 0 to 600 s.</summary>
    public static TimeSpan Duration(int seconds) => TimeSpan.FromSeconds(Math.Clamp(seconds, 0, 600));
}
