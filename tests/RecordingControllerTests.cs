/*
 * Checks RecordingController's guard on state moves, its counting of capture losses and reconnect
 * failures, and its timer for a lasting loss, passing fixed times from T0 so that no result
 * depends on the clock.
 */
using Xunit;

namespace AX.Tests;

public class RecordingControllerTests
{
    static readonly DateTime T0 = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void RefusedMoveKeepsTheStateAndWritesTheLog()
    {
        var controller = new RecordingController();
        var moves = 0;
        controller.Changed += (_, _) => moves++;

        // Moves not allowed from Idle return false, keep the state, raise no Changed and leave a
        // line in the crash log.
        Assert.False(controller.MoveTo(RecordingState.Paused));
        Assert.False(controller.TryEnter(RecordingState.Recording));

        Assert.Equal(RecordingState.Idle, controller.State);
        Assert.Equal(0, moves);
        var last = File.ReadLines(CrashGuard.LogPath).Last();
        Assert.Contains("[recording-state]", last);
        Assert.Contains("Idle → Paused", last);
    }

    [Fact]
    public void LossesWithinAShortSegmentAddUpUntilTheTenthGivesUp()
    {
        var controller = new RecordingController();
        controller.SegmentOpened(T0);
        // One fewer than MaxReconnectFailures losses each return true; the next returns false.
        for (var i = 1; i < RecordingController.MaxReconnectFailures; i++)
            Assert.True(controller.CountLoss(T0.AddSeconds(10)));
        Assert.False(controller.CountLoss(T0.AddSeconds(10)));

        // A segment that ran StableSegment clears the streak.
        controller.SegmentOpened(T0);
        // A loss after a segment has run StableSegment still returns true and resets the count to
        // 0.
        Assert.True(controller.CountLoss(T0 + RecordingController.StableSegment));
        Assert.Equal(0, controller.ReconnectFailures);

        for (var i = 1; i < RecordingController.MaxReconnectFailures; i++)
            Assert.True(controller.CountReconnectFailure());
        Assert.False(controller.CountReconnectFailure());
    }

    [Fact]
    public void LostTooLongNeedsAnUnbrokenLostSpanAndThenStartsAgain()
    {
        var controller = new RecordingController();
        Assert.False(controller.LostTooLong(true, T0));
        // A false reading breaks the lost span, so timing restarts at 4 s.
        Assert.False(controller.LostTooLong(false, T0.AddSeconds(3)));
        Assert.False(controller.LostTooLong(true, T0.AddSeconds(4)));
        Assert.False(controller.LostTooLong(true, T0.AddSeconds(8.9)));
        // 4 s to 9 s is 5 s of unbroken loss and the first true; 8.9 s gives only 4.9 s.
        Assert.True(controller.LostTooLong(true, T0.AddSeconds(9)));
        // After answering true the span starts again, so half a second later is false.
        Assert.False(controller.LostTooLong(true, T0.AddSeconds(9.5)));
    }
}
