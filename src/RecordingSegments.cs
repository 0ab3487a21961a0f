using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AX.Media;

namespace AX;

/// <summary>녹화 구간들을 mp4 하나로 합친다.</summary>
public static class RecordingSegments
{
    /// <summary>닫을 때 moov를 파일 머리로 옮긴다(-movflags +faststart) · 자리를 미리 잡지 못할 때 쓴다.</summary>
    public static readonly string[] FastStart = ["-movflags", "+faststart"];

    /// <summary>받은 길이로 moov 자리를 머리에 미리 잡는다(-moov_size) · 길이나 fps를 모르거나
    /// 잡을 크기가 너무 크면 FastStart를 쓴다.</summary>
    public static string[] MoovFirst(double seconds, double fps, int sampleRate = 48000)
    {
        // Unknown or non-positive length or fps cannot size the reservation, so the relocating
        // faststart is used.
        if (!double.IsFinite(seconds) || seconds <= 0 || !double.IsFinite(fps) || fps <= 0) return FastStart;
        // Budget is about 40 bytes of index per video frame and 32 per audio frame of 1024
        // samples, plus 25% margin and 256 KiB. Example: 60 s at 30 fps and 48 kHz gives 72000 +
        // 90000 bytes, times 1.25 plus 262144 = 464644.
        var video = seconds * fps * 40;
        var audio = seconds * Math.Max(8000, sampleRate) / 1024 * 32;
        var bytes = (video + audio) * 1.25 + 262144;
        return bytes >= int.MaxValue
            ? FastStart
            : ["-moov_size", ((long)bytes).ToString(CultureInfo.InvariantCulture)];
    }

    /// <summary>
    /// Matching on the message text is what lets callers retry with FastStart when the reserved
    /// moov space ran out.
    /// </summary>
    public static bool MoovTooSmall(Exception ex) => ex.Message.Contains("moov_size", StringComparison.OrdinalIgnoreCase);

    /// <summary>구간들을 첫 구간 파일 하나로 합친다.
    ///
    /// 구간이 하나면 singleIsFinal이 아닐 때만 스트림 복사로 다시 써서 moov를 머리에 둔다.
    /// 여럿이면 ffmpeg concat으로 이어 붙이고, 합친 길이가 구간 길이의 합보다 모자라면 형식 맞춤을
    /// 끈 채 다시 한다. 합친 것에 소리가 없는데 소리가 있는 구간이 있으면 구간 파일을 그대로 두고 실패한다.
    ///
    /// moov 자리는 길이로 미리 잡고, 잡은 자리가 모자라면 faststart로 다시 한다.</summary>
    public static async Task<string> MergeAsync(IReadOnlyList<string> segments, bool singleIsFinal = true, double fps = 0, int sampleRate = 48000)
    {
        if (segments.Count == 0) throw new IOException("저장된 녹화 구간이 없습니다.");
        var first = segments[0];
        if (segments.Count == 1)
        {
            // A single final segment is returned untouched with no ffmpeg run.
            if (singleIsFinal) return first;
            var tidy = Path.ChangeExtension(first, "joined.mp4");

            Task<string> RemuxSegment(string[] layout) => MediaTools.RunInBackgroundAsync("ffmpeg", Timeout.InfiniteTimeSpan,
                ["-v", "error", "-y", "-i", first, "-map", "0:v:0", "-map", "0:a?", "-c", "copy", .. layout, tidy]);

            try
            {
                var seconds = await MediaTools.DurationAsync(first).ConfigureAwait(false);
                try { await RemuxSegment(MoovFirst(seconds, fps, sampleRate)).ConfigureAwait(false); }
                catch (IOException ex) when (MoovTooSmall(ex)) { await RemuxSegment(FastStart).ConfigureAwait(false); }
                // Probing the output makes an unreadable remux throw before it replaces the
                // segment.
                await MediaTools.DurationAsync(tidy).ConfigureAwait(false); // 합친 것이 멀쩡한가
                // The finally below deletes tidy only when the move did not happen.
                File.Move(tidy, first, overwrite: true);
            }
            finally { if (File.Exists(tidy)) File.Delete(tidy); }
            return first;
        }
        var list = Path.ChangeExtension(first, "concat.txt");
        var output = Path.ChangeExtension(first, "joined.mp4");

        async Task RemuxConcatenated(bool convert, double seconds)
        {
            Task<string> RemuxConcatList(string[] layout) => MediaTools.RunInBackgroundAsync("ffmpeg", Timeout.InfiniteTimeSpan,
                ["-v", "error", "-y", "-auto_convert", convert ? "1" : "0", "-f", "concat", "-safe", "0", "-i", list,
                 "-map", "0:v:0", "-map", "0:a?", "-c", "copy", .. layout, output]);

            try { await RemuxConcatList(MoovFirst(seconds, fps, sampleRate)).ConfigureAwait(false); }
            catch (IOException ex) when (MoovTooSmall(ex)) { await RemuxConcatList(FastStart).ConfigureAwait(false); }
        }

        try
        {
            // Backslashes become forward slashes and each quote becomes '\'' so paths survive the
            // concat list's single-quoted syntax.
            await File.WriteAllLinesAsync(list, segments.Select(path =>
                "file '" + path.Replace('\\', '/').Replace("'", "'\\''") + "'"), new UTF8Encoding(false)).ConfigureAwait(false);
            var expected = 0.0;
            foreach (var item in segments) expected += await MediaTools.DurationAsync(item).ConfigureAwait(false);
            await RemuxConcatenated(convert: true, expected).ConfigureAwait(false);
            // A result more than half a second shorter than the summed inputs is redone with
            // -auto_convert 0.
            if (await MediaTools.DurationAsync(output).ConfigureAwait(false) < expected - 0.5) await RemuxConcatenated(false, expected).ConfigureAwait(false);
            if (!await MediaTools.HasAudioAsync(output).ConfigureAwait(false))
            {
                // Throwing here leaves every segment file in place, since nothing has been moved
                // or deleted yet.
                foreach (var segment in segments) if (await MediaTools.HasAudioAsync(segment).ConfigureAwait(false)) throw new IOException(
                    "이어 붙이면 소리가 빠져 합치지 않았습니다 · 구간 파일을 그대로 남겨 둡니다: " + string.Join(", ", segments.Select(Path.GetFileName)));
            }
            File.Move(output, first, overwrite: true);
            foreach (var extra in segments.Skip(1))
            {
                // Leftover segments that cannot be deleted are ignored; the merged file is already
                // in place.
                try { File.Delete(extra); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
            return first;
        }
        finally
        {
            if (File.Exists(list)) File.Delete(list);
            // Output exists here only after a failure, and cleanup errors must not hide the
            // original exception.
            try { if (File.Exists(output)) File.Delete(output); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
