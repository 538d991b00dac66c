/*
 * Lets a later launch ask the running instance to show its window through a named auto-reset
 * event. The constructor waits for signals; TryShow sets them.
 */
using System.Runtime.Versioning;
using System.Threading;

namespace PelsaLio.Agent;

[SupportedOSPlatform("windows")]
public sealed class WindowLaunchSignal : IDisposable
{
    private readonly EventWaitHandle _event;
    private readonly RegisteredWaitHandle _wait;

    public WindowLaunchSignal(string name, Action show)
    {
        _event = new(false, EventResetMode.AutoReset, name);
        // Re-arms after every signal, so show runs on a thread-pool thread once per TryShow.
        _wait = ThreadPool.RegisterWaitForSingleObject(
            _event,
            (_, _) => show(),
            null,
            Timeout.Infinite,
            false);
    }

    public static bool TryShow(string name)
    {
        try
        {
            using var ev = EventWaitHandle.OpenExisting(name);
            return ev.Set();
        }
        catch (WaitHandleCannotBeOpenedException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    public void Dispose()
    {
        _wait.Unregister(null);
        _event.Dispose();
    }
}
