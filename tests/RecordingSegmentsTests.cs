/*
 * Tests RecordingSegments.MergeAsync on short clips made with ffmpeg. Each test checks that the
 * result lands at the first segment's path, lasts the summed duration and has its moov atom before
 * mdat, with no other segment or temporary file left behind.
 */
using System.Text;
using AX.Media;
using Xunit;

namespace AX.Tests;

public class RecordingSegmentsTests
{
    static string Segment(string name, int seconds)
    {
        var path = Path.Combine(Stage.Work, name);
        // ffmpeg's synthetic testsrc2 source renders a clip of the requested seconds at 30 fps,
        // the same rate passed to MergeAsync.
        MediaTools.RunInBackgroundAsync("ffmpeg", TimeSpan.FromMinutes(1), ["-v", "error", "-f", "lavfi", "-i", $"testsrc2=size=160x120:rate=30:duration={seconds}",
            "-c:v", "libx264", "-pix_fmt", "yuv420p", "-y", path]).GetAwaiter().GetResult();
        return path;
    }

    static bool MoovFirst(string path)
    {
        // Latin1 maps each byte to one char, so string indexes equal byte offsets and atom tags
        // can be searched as text.
        var text = Encoding.Latin1.GetString(File.ReadAllBytes(path));
        return text.IndexOf("moov", StringComparison.Ordinal) < text.IndexOf("mdat", StringComparison.Ordinal);
    }

    [Fact]
    public async Task MergeJoinsSegmentsIntoTheFirstWithMoovFirst()
    {
        var first = Segment("merge.mp4", 1);
        var second = Segment("merge.1.mp4", 2);

        Assert.Equal(first, await RecordingSegments.MergeAsync([first, second], fps: 30));

        // A 1 s segment plus a 2 s segment should give about 3 s.
        Assert.InRange(Stage.Seconds(first), 2.9, 3.1);
        Assert.True(MoovFirst(first));
        Assert.False(File.Exists(second));
    }

    [Fact]
    public async Task ASingleSegmentThatIsNotFinalIsRewrittenInPlace()
    {
        var only = Segment("single.mp4", 1);
        Assert.False(MoovFirst(only));

        Assert.Equal(only, await RecordingSegments.MergeAsync([only], singleIsFinal: false, fps: 30));

        Assert.True(MoovFirst(only));
        Assert.InRange(Stage.Seconds(only), 0.9, 1.1);
        // ChangeExtension turns single.mp4 into single.joined.mp4.
        Assert.False(File.Exists(Path.ChangeExtension(only, "joined.mp4")));
    }
}
