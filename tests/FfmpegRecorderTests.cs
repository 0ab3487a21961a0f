/*
 * Runs FfmpegRecorder end to end: which capture backend Start picks for a region, the fallback
 * when ffmpeg lacks ddagrab, pausing, emergency stop and a full disk. Results are judged by what
 * ffprobe and Stage.Seconds read back from the written files.
 */
using Xunit;

namespace AX.Tests;

public class FfmpegRecorderTests
{
    static string Video(string name) => Path.Combine(Stage.Work, name);

    [Theory]
    [InlineData(640, 0, 640, 480, "ddagrab")]
    [InlineData(700, 100, 320, 240, "duplication")]
    [InlineData(600, 100, 160, 120, "gdigrab")]
    public async Task StartPicksTheBackendThatFitsTheRegion(int x, int y, int width, int height, string backend)
    {
        // Whole output 1 should use ddagrab, a region inside one output duplication, and a region
        // spanning outputs 0 and 1 gdigrab.
        var path = Video(backend + ".mp4");
        using var recorder = new FfmpegRecorder();

        Assert.True(recorder.Start(new ScreenRegion(x, y, width, height), 30, path), recorder.LastError);
        Thread.Sleep(1000);
        await recorder.StopAsync();

        Assert.Equal(backend, recorder.Backend);
        Assert.Null(recorder.FallbackReason);
        // ffprobe prints "width,height" of the stream, so the video must keep the region's size
        // with no scaling.
        Assert.Equal($"{width},{height}", await AX.Media.MediaTools.RunInBackgroundAsync("ffprobe", TimeSpan.FromMinutes(1),
            ["-v", "error", "-show_entries", "stream=width,height", "-of", "csv=p=0", path]).ContinueWith(t => t.Result.Trim()));
    }

    [Fact]
    public async Task AnFfmpegWithoutDdagrabFallsBackToDuplication()
    {
        // Debian's own ffmpeg, like any FFmpeg before 6.0, has no ddagrab; the rest goes through the stand-in.
        var wrapper = Path.Combine(Stage.Work, "ffmpeg-without-ddagrab");
        // Any call naming ddagrab goes to the system ffmpeg, which fails it, so Start must fall
        // back to duplication.
        File.WriteAllText(wrapper, $"#!/bin/sh\ncase \"$*\" in *ddagrab*) exec /usr/bin/ffmpeg \"$@\";; esac\nexec {Path.Combine(Stage.Root, "stubs", "ffmpeg")} \"$@\"\n");
        // The script must be executable for the recorder to start it.
        File.SetUnixFileMode(wrapper, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        using var recorder = new FfmpegRecorder(wrapper);

        Assert.True(recorder.Start(new ScreenRegion(0, 0, 640, 480), 30, Video("fallback.mp4")), recorder.LastError);
        await recorder.StopAsync();

        Assert.Equal("duplication", recorder.Backend);
        Assert.NotNull(recorder.FallbackReason);
    }

    [Fact]
    public async Task DuplicationPausesAndKeepsThePausedSpanOutOfTheVideo()
    {
        var path = Video("paused.mp4");
        using var recorder = new FfmpegRecorder();
        Assert.True(recorder.Start(new ScreenRegion(10, 10, 160, 120), 30, path), recorder.LastError);
        Thread.Sleep(1000);
        Assert.True(recorder.CanPause);
        // Pause and resume are timed on the recorder's own clock so the paused span can be taken
        // off exactly.
        var pausedAt = recorder.Clock.Elapsed.TotalSeconds;
        recorder.Pause();
        Thread.Sleep(1500);
        recorder.Resume();
        var paused = recorder.Clock.Elapsed.TotalSeconds - pausedAt;
        Thread.Sleep(1000);
        // Measured on the recorder's own clock from the video's start, so a slow start or stop is not counted.
        var recorded = recorder.Clock.Elapsed.TotalSeconds - recorder.VideoZero - paused;
        await recorder.StopAsync();

        // 0.4 s either way allows for the first and last frames and encoder rounding.
        Assert.InRange(Stage.Seconds(path), recorded - 0.4, recorded + 0.4);
    }

    [Fact]
    public void EmergencyStopStillLeavesAPlayableFile()
    {
        var path = Video("emergency.mp4");
        var recorder = new FfmpegRecorder();
        Assert.True(recorder.Start(new ScreenRegion(0, 0, 160, 120), 30, path), recorder.LastError);
        Thread.Sleep(1000);

        // Stops without awaiting, within five seconds, yet the file must still hold about the one
        // second recorded.
        recorder.EmergencyStop(TimeSpan.FromSeconds(5));

        Assert.InRange(Stage.Seconds(path), 0.5, 2);
    }

    [Fact]
    public void DiagnoseTellsAFullDiskFromFfmpegsOwnError()
    {
        using var recorder = new FfmpegRecorder();

        // Writes to /dev/full fail with no space left, so Start must fail and Diagnose must name
        // the disk and call it fatal.
        Assert.False(recorder.Start(new ScreenRegion(10, 10, 160, 120), 30, "/dev/full"));

        Assert.Equal(RecordingFaultKind.Disk, recorder.Diagnose().Kind);
        Assert.True(recorder.Diagnose().Fatal);
    }
}
