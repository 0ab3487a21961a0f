using AX.Media;
using Xunit;

namespace AX.Tests;

public class DisplayOutputsTests
{
    [Fact]
    public void LocateFindsTheOutputThatHoldsTheRegion()
    {
        Assert.Equal(3, DisplayOutputs.List().Count);
        // Locate gives the output index and the region's offset inside it: 700 − 640 = 60, 20 − 0
        // = 20.
        Assert.Equal((1, 60, 20), DisplayOutputs.Locate(new ScreenRegion(700, 20, 100, 100)));
        Assert.Equal((0, 0, 0), DisplayOutputs.Locate(new ScreenRegion(0, 0, 640, 480)));
        // Spanning two outputs, or on the rotated one.
        Assert.Null(DisplayOutputs.Locate(new ScreenRegion(600, 0, 100, 100)));
        Assert.Null(DisplayOutputs.Locate(new ScreenRegion(1300, 10, 100, 100)));

        // Exactly output 1's 640x480 counts as whole; one row short does not, nor does the rotated
        // output's 480x640.
        Assert.True(DisplayOutputs.IsWholeOutput(new ScreenRegion(640, 0, 640, 480)));
        Assert.False(DisplayOutputs.IsWholeOutput(new ScreenRegion(640, 0, 640, 479)));
        Assert.False(DisplayOutputs.IsWholeOutput(new ScreenRegion(1280, 0, 480, 640)));
    }

    /// <summary>Blue and green of one pixel of the frame at that second.</summary>
    static byte[] BlueGreen(string path, double second, int x, int y, int width)
    {
        var raw = path + ".bgra";
        // Extracts the single frame at that second as raw BGRA so one pixel can be read at a fixed
        // byte offset.
        MediaTools.RunInBackgroundAsync("ffmpeg", TimeSpan.FromMinutes(1), ["-v", "error", "-ss", second.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "-i", path, "-frames:v", "1", "-f", "rawvideo", "-pix_fmt", "bgra", "-y", raw]).GetAwaiter().GetResult();
        var at = (y * width + x) * 4;
        // The first two bytes of a BGRA pixel are blue and green.
        return File.ReadAllBytes(raw)[at..(at + 2)];
    }

    [Fact]
    public async Task DuplicationRecordsTheRegionFollowsItAndComesBackAfterLosingIt()
    {
        var path = Path.Combine(Stage.Work, "region.mp4");
        using var recorder = new FfmpegRecorder();
        Assert.True(recorder.Start(new ScreenRegion(700, 20, 160, 120), 30, path), recorder.LastError);
        Thread.Sleep(700);
        Assert.True(recorder.Follow(new ScreenRegion(800, 200, 160, 120)));
        Thread.Sleep(700);

        File.SetLastWriteTimeUtc(Stage.Displays, DateTime.UtcNow);
        Stage.WaitUntil(() => recorder.CaptureLost);
        Stage.WaitUntil(() => !recorder.CaptureLost);
        await recorder.StopAsync();

        // The stand-in's blue is x % 256 and green y % 256 in desktop pixels; H.264 moves them a little.
        Assert.All(BlueGreen(path, 0.2, 50, 40, 160).Zip(new[] { 750 % 256, 60 }), p => Assert.InRange(p.First, p.Second - 6, p.Second + 6));
        Assert.All(BlueGreen(path, 1.3, 50, 40, 160).Zip(new[] { 850 % 256, 240 }), p => Assert.InRange(p.First, p.Second - 6, p.Second + 6));
    }
}
