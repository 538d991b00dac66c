using System.Text;
using PelsaLio.Protocol;

namespace PelsaLio.Tests.Protocol;

/// <summary>
/// Tests for frame packets, the in-flight frame window, adaptive frame budget and control envelope
/// parsing.
/// </summary>
public class SessionWireTests
{
    [Fact]
    public void FramePacketRoundTrips()
    {
        var packet = FramePacket.Create(640, 480, 7, [1, 2, 3]);

        Assert.True(FramePacket.TryRead(packet, out var width, out var height, out var sequence, out var jpeg));
        Assert.Equal((640, 480, 7), (width, height, sequence));
        Assert.Equal(new byte[] { 1, 2, 3 }, jpeg.ToArray());
    }

    [Theory]
    [InlineData(640, 480, 0)] // header only
    [InlineData(0, 480, 3)]
    [InlineData(640, -1, 3)]
    public void FramePacketRefusesEmptyImageOrNonPositiveSize(int width, int height, int jpegBytes)
        => Assert.False(FramePacket.TryRead(FramePacket.Create(width, height, 1, new byte[jpegBytes]), out _, out _, out _, out _));

    [Fact]
    public void FrameWindowHoldsCapacityAndRefusesSequenceInFlight()
    {
        var window = new FrameWindow(2);

        Assert.True(window.TryReserve(1));
        // A sequence already reserved is refused even while capacity remains.
        Assert.False(window.TryReserve(1));
        Assert.True(window.TryReserve(2));
        // Two reservations fill a window of capacity 2, so a third sequence waits.
        Assert.False(window.TryReserve(3));
    }

    [Fact]
    public void AcknowledgeYieldsOneRoundTrip()
    {
        var window = new FrameWindow();
        long version = 0;
        window.TryReserve(1);
        // Nothing is measured until the reserved sequence is acknowledged.
        Assert.False(window.TryGetRoundTrip(ref version, out _));

        window.Acknowledge(1);
        Assert.True(window.TryGetRoundTrip(ref version, out var milliseconds));
        Assert.InRange(milliseconds, 0, 60_000);
        // The version passed by ref means each acknowledgement is reported once.
        Assert.False(window.TryGetRoundTrip(ref version, out _));

        // A sequence no longer in flight measures nothing.
        window.Acknowledge(1);
        Assert.False(window.TryGetRoundTrip(ref version, out _));
    }

    [Fact]
    public async Task WaitForCapacityCompletesWhenDiscardFreesAPlace()
    {
        var window = new FrameWindow(1);
        window.TryReserve(1);
        var wait = window.WaitForCapacityAsync(CancellationToken.None);
        // The wait stays pending while the only place is taken.
        Assert.False(wait.IsCompleted);

        window.Discard(1);

        await wait.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(window.TryReserve(2));
    }

    [Fact]
    public void SlowSamplesShrinkWidthAndQualityToTheirFloors()
    {
        var budget = new AdaptiveFrameBudget(1920, 80);
        budget.Observe(300);
        // One slow sample takes 20% off the width (1920 to 1536) and 5 off the quality (80 to 75).
        Assert.Equal((1536, 75), (budget.Width, budget.Quality));

        for (var i = 0; i < 20; i++) budget.Observe(300);
        // Twenty more slow samples drive both past their floors, where they stop at 800 and 35.
        Assert.Equal((800, 35), (budget.Width, budget.Quality));
    }

    [Fact]
    public void NinetyFastSamplesGrowTheBudgetAndAnUnfastOneRestartsTheCount()
    {
        var budget = new AdaptiveFrameBudget(1920, 80);
        budget.Observe(300);
        for (var i = 0; i < 89; i++) budget.Observe(50);
        // 120 ms is neither slow nor fast, but it resets the run, so the next 89 fast samples
        // still fall short of 90.
        budget.Observe(120);
        for (var i = 0; i < 89; i++) budget.Observe(50);
        Assert.Equal((1536, 75), (budget.Width, budget.Quality));

        budget.Observe(50);
        // The ninetieth fast sample in a row grows width by 80 (1536 to 1616) and quality by 2 (75
        // to 77).
        Assert.Equal((1616, 77), (budget.Width, budget.Quality));
    }

    [Fact]
    public void TryReadTypeAcceptsAWireMessage()
    {
        Assert.True(ControlEnvelope.TryReadType(Encoding.UTF8.GetBytes(Wire.Serialize(new SessionStop())), out var type));
        Assert.Equal("session.stop", type);
    }

    /// <summary>
    /// Refused: keys differing only in case at top level or nested, an upper-case or spaced type,
    /// an empty or numeric type, a non-object root and truncated JSON.
    /// </summary>
    [Theory]
    [InlineData("""{"type":"a","Type":"b"}""")]
    [InlineData("""{"type":"a","x":[{"k":1,"K":2}]}""")]
    [InlineData("""{"type":"Session.Stop"}""")]
    [InlineData("""{"type":"a b"}""")]
    [InlineData("""{"type":""}""")]
    [InlineData("""{"type":1}""")]
    [InlineData("""["type"]""")]
    [InlineData("""{"type":"a",""")]
    public void TryReadTypeRefuses(string json)
        => Assert.False(ControlEnvelope.TryReadType(Encoding.UTF8.GetBytes(json), out _));

    /// <summary>
    /// The 65536-character value alone reaches 64 KB, so the whole envelope is over the limit.
    /// </summary>
    [Fact]
    public void TryReadTypeRefusesOver64KB()
        => Assert.False(ControlEnvelope.TryReadType(
            Encoding.UTF8.GetBytes($$"""{"type":"a","p":"{{new string('x', 65536)}}"}"""), out _));

    [Fact]
    public void SerializeWritesCamelCaseAndLeavesNullsOut()
        => Assert.Equal("""{"type":"session.status","state":"active"}""",
            Wire.Serialize(new SessionStatus("session.status", "active")));
}
