/*
 * Limits how many frames can be in flight at once and measures each frame's round trip. A sequence
 * reserves a slot with a start timestamp. Acknowledge records the elapsed time, and Discard just
 * frees the slot. Freeing a slot completes the current signal task, which wakes callers blocked in
 * WaitForCapacityAsync. All shared state is guarded by _gate.
 */
using System.Diagnostics;

namespace PelsaLio.Protocol;

public sealed class FrameWindow
{
    private readonly int _capacity;
    private readonly object _gate = new();
    private readonly Dictionary<int, long> _pending = new();
    private TaskCompletionSource _capacityChanged = NewCapacitySignal();
    /// <summary>
    /// Bumped on every acknowledgement so that readers notice a new measurement even when its value
    /// equals the last one.
    /// </summary>
    private long _roundTripVersion;

    public FrameWindow(int capacity = 2) => _capacity = capacity;

    public int LastRoundTripMilliseconds { get; private set; }

    public bool TryGetRoundTrip(ref long observedVersion, out int milliseconds)
    {
        lock (_gate)
        {
            milliseconds = LastRoundTripMilliseconds;
            // With observedVersion 0, one acknowledgement makes the version 1: the first call
            // returns true and stores 1, and the next returns false until another acknowledgement
            // arrives.
            if (observedVersion == _roundTripVersion) return false;
            observedVersion = _roundTripVersion;
            return true;
        }
    }

    public bool TryReserve(int sequence)
    {
        // Fails when the window is full or the sequence is already pending.
        lock (_gate) return _pending.Count < _capacity && _pending.TryAdd(sequence, Stopwatch.GetTimestamp());
    }

    public void Acknowledge(int sequence)
    {
        lock (_gate)
            if (_pending.Remove(sequence, out var started))
            {
                // The elapsed time is capped at 60 000 ms so the int cast cannot overflow.
                LastRoundTripMilliseconds = (int)Math.Min(60_000, Stopwatch.GetElapsedTime(started).TotalMilliseconds);
                _roundTripVersion++;
                SignalCapacityChanged();
            }
    }

    public void Discard(int sequence)
    {
        lock (_gate)
            if (_pending.Remove(sequence))
                SignalCapacityChanged();
    }

    public Task WaitForCapacityAsync(CancellationToken cancellationToken)
    {
        Task capacity;
        lock (_gate)
        {
            if (_pending.Count < _capacity) return Task.CompletedTask;
            capacity = _capacityChanged.Task;
        }

        // Completion only means a slot was freed, so TryReserve can still fail if another caller
        // took it first. Cancellation ends only this wait.
        return capacity.WaitAsync(cancellationToken);
    }

    private void SignalCapacityChanged()
    {
        _capacityChanged.TrySetResult();
        // A fresh source is needed because a completed task cannot be reset. Running continuations
        // asynchronously keeps woken waiters from running inside _gate.
        _capacityChanged = NewCapacitySignal();
    }

    private static TaskCompletionSource NewCapacitySignal()
        => new(TaskCreationOptions.RunContinuationsAsynchronously);
}
