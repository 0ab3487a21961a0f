/*
 * Records a screen region by running ffmpeg as a child process and trying up to three capture
 * paths in turn: the ddagrab filter, frames from DesktopCapture piped as raw BGRA into stdin, and
 * finally gdigrab. Launch starts each attempt, sends stderr into a bounded tail and stdout into
 * OnProgress, and blocks until the first progress block signals _firstFrame or the attempt fails.
 * The video's zero time on Clock comes from DesktopCapture when frames are piped in; otherwise it
 * is estimated from the -progress output. Pausing goes to DesktopCapture or to a setpts filter
 * command, and StopAsync or EmergencyStop ends ffmpeg by closing stdin or by sending "q".
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AX.Media;

namespace AX;

/// <summary>
/// FFmpeg 프로세스로 녹화한다. 화면 복제(DesktopCapture)가 있으면 프레임을 stdin 으로 넣고,
/// 없으면 FFmpeg 이 직접 화면을 가져오며 -progress 출력으로 영상 시각의 기준을 잡는다.
/// </summary>
public sealed class FfmpegRecorder : IDisposable
{
    readonly string _ffmpegPath;
    Process? _process;
    DesktopCapture? _capture;
    /// <summary>
    /// Latest values parsed from the "frame=" and "out_time_us=" progress lines; Launch resets both
    /// to 0 for each attempt.
    /// </summary>
    long _frame;
    long _outTimeUs;

    /// <summary>첫 프레임 뒤 이 시간(초) 동안 progress 출력으로 시작 시각을 다듬는다.</summary>
    public const double RefineSeconds = 2;
    /// <summary>
    /// True when ffmpeg grabs the screen itself, so OnProgress keeps lowering SettledZero until
    /// Clock passes _refineUntil.
    /// </summary>
    bool _estimated;
    double _refineUntil;
    const int TailLines = 30;
    ScreenRegion _region;

    /// <summary>
    /// The name before '=' ("setpts@axpause") is the filter instance that SendFilterCommand
    /// targets.
    /// </summary>
    public const string PauseFilter = "setpts@axpause=PTS";
    /// <summary>
    /// True for the ddagrab and gdigrab paths, where pausing rewrites timestamps through the filter
    /// instead of going through DesktopCapture.
    /// </summary>
    bool _commandPause;
    double _pausedTotal;

    /// <summary>2560x1440 픽셀.</summary>
    public const long LargeRegionPixels = 3686400;
    /// <summary>
    /// Subtracted from each zero estimate in OnProgress; 0 for the duplication and gdigrab paths.
    /// </summary>
    double _zeroLag;

    public bool IsRecording
    {
        get
        {
            // Reads _process once so HasExited is checked on the same instance even if StopAsync
            // clears the field in the meantime.
            var p = _process;
            return p is not null && !p.HasExited;
        }
    }

    public string? VideoPath { get; private set; }

    /// <summary>stderr 에서 잡은 마지막 오류 줄 또는 실패 원인.</summary>
    public string? LastError { get; private set; }

    public string? FallbackReason { get; private set; }

    /// <summary>영상 시각 0 에 해당하는 Clock 시각(초).</summary>
    public double VideoZero { get; private set; }

    /// <summary>다듬어진 시작 시각 — 관측된 값 중 가장 이른 것.</summary>
    public double SettledZero { get; private set; }

    public bool CaptureLost => _capture?.Lost ?? false;

    public string? CaptureLostReason => _capture?.LostReason;

    /// <summary>stderr 의 마지막 줄들과 화면 복제 상태로 녹화가 끝난 원인을 가린다.</summary>
    public RecordingFault Diagnose()
    {
        string[] lines;
        // Takes a snapshot under the lock because OnErrorDataReceived enqueues from another
        // thread.
        lock (_tail) lines = _tail.ToArray();
        var text = string.Join("\n", lines);
        // Prefers the last line mentioning error or failed, then the last line of any kind; this
        // is null when the tail is empty.
        var last = lines.LastOrDefault(l => l.Contains("error", StringComparison.OrdinalIgnoreCase) || l.Contains("failed", StringComparison.OrdinalIgnoreCase))
            ?? lines.LastOrDefault();

        string[] disk = ["No space left", "not enough space", "disk full", "Disk quota", "ENOSPC"];
        string[] encoder = ["OpenEncodeSession", "opening encoder", "to the encoder", "Error encoding", "No capable devices found", "NV_ENC_ERR", "InitializeEncoder failed"];
        string[] capture = ["ddagrab", "DXGI_ERROR", "AcquireNextFrame", "DuplicateOutput", "Duplication", "ACCESS_LOST", "DEVICE_REMOVED"];

        // Disk is checked first across the whole tail, so a disk message wins over any encoder or
        // capture line.
        if (disk.Any(d => text.Contains(d, StringComparison.OrdinalIgnoreCase)))
            return new RecordingFault(RecordingFaultKind.Disk, "디스크 공간이 부족합니다 · " + last);

        // Encoder counts a line with one of the encoder phrases, or an nvenc line that also says
        // error or failed, but any capture keyword anywhere in the tail rules Encoder out.
        if (lines.Any(l => encoder.Any(e => l.Contains(e, StringComparison.OrdinalIgnoreCase))
                || l.Contains("nvenc", StringComparison.OrdinalIgnoreCase)
                    && (l.Contains("error", StringComparison.OrdinalIgnoreCase) || l.Contains("failed", StringComparison.OrdinalIgnoreCase)))
            && !capture.Any(s => text.Contains(s, StringComparison.OrdinalIgnoreCase)))
            return new RecordingFault(RecordingFaultKind.Encoder, "인코더(NVENC) 오류 · " + last);

        // Only reports Capture when the DesktopCapture has an Error and SinkFailed is false;
        // otherwise it falls through to Unknown.
        if (_capture is { SinkFailed: false, Error: { } error })
            return new RecordingFault(RecordingFaultKind.Capture, error);

        int? exitCode = null;
        // HasExited and ExitCode can throw InvalidOperationException, and in that case the message
        // goes without an exit code.
        try
        {
            var p = _process;
            if (p is not null && p.HasExited)
                exitCode = p.ExitCode;
        }
        catch (InvalidOperationException) { }

        return new RecordingFault(RecordingFaultKind.Unknown,
            last ?? (exitCode is { } code ? $"FFmpeg 종료 코드 {code}" : "FFmpeg 가 끝났습니다"));
    }

    /// <summary>녹화 영역을 옮긴다. 화면 복제로 녹화 중일 때만 가능하다.</summary>
    public bool Follow(ScreenRegion region)
    {
        if (!IsRecording) return false;
        // Comparing the whole region means an unchanged region returns true without moving
        // anything. Only X and Y are passed on to MoveTo.
        if (region == _region) return true;
        // The ddagrab and gdigrab paths have no DesktopCapture, so they cannot follow and return
        // false.
        if (_capture is null) return false;
        _capture.MoveTo(region.X, region.Y);
        _region = region;
        return true;
    }

    public bool CanPause => IsRecording && (_capture is not null || _commandPause);

    public void Pause()
    {
        var capture = _capture;
        if (capture is not null)
        {
            capture.Pause(Clock.Elapsed.TotalSeconds);
            return;
        }
        // _pausedSince >= 0 marks a pause in progress, so calling Pause again does nothing.
        if (!_commandPause || _pausedSince >= 0) return;
        _pausedSince = Clock.Elapsed.TotalSeconds;
        // PREV_OUTPTS gives each frame the previous output timestamp, so the video timeline stops
        // advancing while paused.
        SendFilterCommand("expr PREV_OUTPTS");
    }

    public void Resume()
    {
        var capture = _capture;
        if (capture is not null)
        {
            capture.Resume(Clock.Elapsed.TotalSeconds);
            return;
        }
        if (!_commandPause || _pausedSince < 0) return;
        // Adds up every pause. For example, pauses of 3.5 s and then 2 s give "expr
        // PTS-5.500000/TB", which shifts later frames back by 5.5 seconds in timebase units.
        // InvariantCulture keeps the decimal point a dot.
        _pausedTotal += Clock.Elapsed.TotalSeconds - _pausedSince;
        _pausedSince = -1;
        SendFilterCommand("expr PTS-" + _pausedTotal.ToString("0.000000", CultureInfo.InvariantCulture) + "/TB");
    }

    void SendFilterCommand(string command)
    {
        try
        {
            var p = _process;
            if (p is null || p.HasExited) return;
            // Writes ffmpeg's interactive "c" command, such as "csetpts@axpause -1 expr
            // PREV_OUTPTS", where -1 means apply it at once.
            p.StandardInput.Write("c" + PauseFilter.Substring(0, PauseFilter.IndexOf('=')) + " -1 " + command + "\n");
            p.StandardInput.Flush();
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException) { }
    }

    /// <summary>
    /// Set by OnProgress on the first progress block that reports a frame; Launch polls it.
    /// </summary>
    readonly ManualResetEventSlim _firstFrame = new(false);

    public string Backend { get; private set; } = "";

    /// <summary>
    /// Restarted by each Launch just before the process starts and shared with DesktopCapture, so
    /// all times are seconds since launch.
    /// </summary>
    public Stopwatch Clock { get; } = new();

    /// <summary>stderr 의 마지막 줄들 — 오류 원인을 가릴 때 쓴다.</summary>
    readonly Queue<string> _tail = [];
    /// <summary>
    /// -1 means not paused; otherwise it holds the Clock time at which the pause began.
    /// </summary>
    double _pausedSince = -1;

    public FfmpegRecorder(string ffmpegPath = "ffmpeg.exe")
    {
        _ffmpegPath = ffmpegPath == "ffmpeg.exe" ? MediaTools.Executable("ffmpeg") : ffmpegPath;
    }

    /// <summary>
    /// One frame interval plus 4 ms; at 60 fps this is 1/60 + 0.004 ≈ 0.0207 s. Math.Max keeps fps
    /// values of 0 or less from dividing by zero.
    /// </summary>
    public static double GpuZeroLag(int fps) => 1d / Math.Max(1, fps) + 0.004;

    /// <summary>
    /// 녹화를 시작한다. ddagrab(출력 전체나 큰 영역), 화면 복제, gdigrab 순으로 해 보고, 처음 실패한 까닭은
    /// FallbackReason 에 남긴다. 모두 실패하면 false.
    /// </summary>
    public bool Start(ScreenRegion region, int fps, string videoPath)
    {
        VideoPath = videoPath;
        _region = region;
        LastError = FallbackReason = null;
        _pausedSince = -1;
        _pausedTotal = 0;
        var size = $"{region.Width}x{region.Height}";
        var rate = fps.ToString(CultureInfo.InvariantCulture);
        // Output arguments shared by all three paths: NVENC H.264, key=value progress lines on
        // stdout, an MP4 file, and overwriting any existing file.
        string[] output = ["-c:v", "h264_nvenc", "-progress", "pipe:1", "-f", "mp4", "-y", videoPath];

        // Clears LastError so each attempt reports its own error, and disposes a DesktopCapture
        // that failed. ??= keeps only the first failure as FallbackReason.
        bool Try(string backend, IEnumerable<string> arguments, DesktopCapture? capture = null)
        {
            LastError = null;
            if (Launch(["-hide_banner", "-nostats", .. arguments], capture))
            {
                Backend = backend;
                return true;
            }
            capture?.Dispose();
            FallbackReason ??= LastError;
            return false;
        }

        var located = DisplayOutputs.Locate(region);
        // Locate only returns unrotated outputs on adapter 0 that hold the whole region. The long
        // cast keeps width × height from overflowing int.
        if (located is { } gpu && (DisplayOutputs.IsWholeOutput(region) || (long)region.Width * region.Height >= LargeRegionPixels))
        {
            _commandPause = true;
            _zeroLag = GpuZeroLag(fps);
            var source = $"ddagrab=output_idx={gpu.Index}:framerate={rate}:offset_x={gpu.CropX}:offset_y={gpu.CropY}:video_size={size}";
            // PauseFilter is chained after ddagrab, so pause commands can reach it.
            if (Try("ddagrab", ["-filter_complex", source + "," + PauseFilter, .. output])) return true;
        }
        // Reached when the region is small and not a whole output, or when ddagrab failed.
        if (located is { } duplicated)
        {
            _commandPause = false;
            _zeroLag = 0;
            var capture = new DesktopCapture(duplicated.Index, region, fps, Clock);
            // Raw BGRA frames arrive on pipe:0 at the region size and are converted to yuv420p for
            // the encoder.
            if (Try("duplication", ["-f", "rawvideo", "-pix_fmt", "bgra", "-video_size", size, "-framerate", rate, "-i", "pipe:0",
                    "-pix_fmt", "yuv420p", .. output], capture)) return true;
        }
        // Used when Locate found nothing (for example a rotated output, a second adapter or a
        // region spanning outputs) or when both paths above failed.
        _commandPause = true;
        _zeroLag = 0;
        return Try("gdigrab", ["-f", "gdigrab", "-framerate", rate, "-offset_x", region.X.ToString(CultureInfo.InvariantCulture),
            "-offset_y", region.Y.ToString(CultureInfo.InvariantCulture), "-video_size", size, "-i", "desktop",
            "-vf", PauseFilter, "-pix_fmt", "yuv420p", .. output]);
    }

    bool Launch(IEnumerable<string> arguments, DesktopCapture? capture = null)
    {
        // Progress-based estimation is used only when no DesktopCapture supplies the start time.
        _estimated = capture is null;
        _firstFrame.Reset();
        _frame = _outTimeUs = 0;
        lock (_tail) _tail.Clear();

        Process? process = null;
        try
        {
            var info = new ProcessStartInfo(_ffmpegPath)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                StandardErrorEncoding = Encoding.UTF8,
            };
            foreach (var argument in arguments)
                info.ArgumentList.Add(argument);

            process = new Process { StartInfo = info, EnableRaisingEvents = true };
            process.ErrorDataReceived += OnErrorDataReceived;
            process.OutputDataReceived += OnProgress;
            // Restarted before Start so that the 10 s limit and all zero times are measured from
            // this launch.
            Clock.Restart();
            process.Start();
            ChildProcessJob.Add(process);
            process.BeginErrorReadLine();
            process.BeginOutputReadLine();

            if (capture is not null)
            {
                // When the capture breaks, closing stdin ends ffmpeg's raw input so that ffmpeg
                // can finish.
                capture.Broken += (_, _) =>
                {
                    try { process.StandardInput.Close(); }
                    catch (Exception ex) when (ex is IOException or InvalidOperationException) { }
                };
                // If the capture cannot start feeding frames, the process is killed and the
                // attempt fails.
                if (!capture.Start(process.StandardInput.BaseStream))
                {
                    LastError = capture.Error ?? "화면 복제 시작 실패";
                    capture.Stop();
                    Abandon(process);
                    return false;
                }
            }

            var limit = TimeSpan.FromSeconds(10);
            // Polls every 20 ms so that an early exit or the 10 s limit on Clock ends the wait.
            while (!_firstFrame.Wait(20))
            {
                if (process.HasExited)
                {
                    // The exit can be seen before the last stderr lines arrive; this waits for them.
                    process.WaitForExit();
                    LastError ??= $"FFmpeg가 종료되었습니다. ExitCode={process.ExitCode}";
                    capture?.Stop();
                    Abandon(process);
                    return false;
                }
                if (Clock.Elapsed > limit)
                {
                    LastError ??= "FFmpeg가 프레임을 내놓지 않습니다.";
                    capture?.Stop();
                    Abandon(process);
                    return false;
                }
            }

            // On the duplication path the progress-based zero is replaced by the capture's start
            // time minus its latency, and it is not refined further.
            if (capture is not null)
                VideoZero = SettledZero = capture.StartedAt - capture.Latency;
            // The fields are assigned only on success, so a failed attempt never becomes the
            // active process.
            _process = process;
            _capture = capture;
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            capture?.Stop();
            if (process is not null)
                Abandon(process);
            return false;
        }
    }

    /// <summary>
    /// Kills a running process and waits up to 3 s, then detaches both handlers and disposes it.
    /// </summary>
    void Abandon(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill();
                process.WaitForExit(3000);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { }
        process.ErrorDataReceived -= OnErrorDataReceived;
        process.OutputDataReceived -= OnProgress;
        process.Dispose();
    }

    void OnProgress(object sender, DataReceivedEventArgs e)
    {
        var line = e.Data;
        if (line is null) return;
        // Once the first frame is seen, progress lines are ignored on the duplication path, and on
        // the estimated paths once the refinement window has ended.
        if (_firstFrame.IsSet && (!_estimated || Clock.Elapsed.TotalSeconds > _refineUntil)) return;

        if (line.StartsWith("frame=", StringComparison.Ordinal))
        {
            // A failed parse leaves _frame at 0, which blocks the progress= branch below.
            long.TryParse(line.AsSpan(6), NumberStyles.Integer, CultureInfo.InvariantCulture, out _frame);
            return;
        }
        if (line.StartsWith("out_time_us=", StringComparison.Ordinal))
        {
            long.TryParse(line.AsSpan(12), NumberStyles.Integer, CultureInfo.InvariantCulture, out _outTimeUs);
            return;
        }
        // "progress=" ends each block, and is used only after at least one frame has been
        // reported.
        if (line.StartsWith("progress=", StringComparison.Ordinal) && _frame > 0)
        {
            var now = Clock.Elapsed.TotalSeconds;
            // Example: now = 1.250 s, out_time_us = 1000000 and lag 0.0207 give zero ≈ 0.229 s. A
            // negative out_time is treated as 0, and the result never drops below 0.
            var zero = Math.Max(0, now - Math.Max(0, _outTimeUs) / 1e6 - _zeroLag);
            if (!_firstFrame.IsSet)
            {
                VideoZero = SettledZero = zero;
                _refineUntil = now + RefineSeconds;
                _firstFrame.Set();
                return;
            }
            // Within the window, SettledZero only moves earlier.
            if (zero < SettledZero)
                SettledZero = zero;
        }
    }

    public async Task StopAsync()
    {
        var process = _process;
        if (process is null) return;
        try
        {
            // Recorded before _capture is cleared, since it decides below whether "q" is needed.
            var fed = _capture is not null;
            var capture = _capture;
            if (capture is not null)
            {
                // Cleared first so that Follow and Pause stop reaching a capture that is shutting
                // down.
                _capture = null;
                // Stop runs on the thread pool so the caller is not blocked while it waits.
                await Task.Run(() => capture.Stop()).ConfigureAwait(false);
                // Closing stdin ends the raw input, which lets ffmpeg finish the MP4.
                try { process.StandardInput.Close(); }
                catch (IOException) { }
                capture.Dispose();
            }

            if (!process.HasExited)
            {
                if (!fed)
                {
                    // "q" is ffmpeg's interactive quit key. It is sent only when ffmpeg grabs the
                    // screen itself, because on the piped path stdin is already closed.
                    await process.StandardInput.WriteLineAsync("q").ConfigureAwait(false);
                    await process.StandardInput.FlushAsync().ConfigureAwait(false);
                }
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                try
                {
                    await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // After 60 s the process is killed, so the file may be left unfinished.
                    LastError = "저장 시간 초과 · 파일 복구가 필요할 수 있습니다.";
                    process.Kill();
                    await process.WaitForExitAsync().ConfigureAwait(false);
                }
            }

            // A nonzero exit code is reported only when no earlier message exists.
            if (process.ExitCode != 0 && LastError is null)
                LastError = $"FFmpeg 종료 코드 {process.ExitCode}";
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            try
            {
                if (!process.HasExited)
                    process.Kill();
            }
            catch { }
        }
        finally
        {
            // Always detaches the handlers, disposes the process and clears _process, so a later
            // StopAsync returns at once.
            process.ErrorDataReceived -= OnErrorDataReceived;
            process.OutputDataReceived -= OnProgress;
            process.Dispose();
            _process = null;
        }
    }

    void OnErrorDataReceived(object sender, DataReceivedEventArgs e)
    {
        // Skips blank lines, including the null Data that marks the end of the stream.
        if (string.IsNullOrWhiteSpace(e.Data)) return;
        lock (_tail)
        {
            _tail.Enqueue(e.Data);
            // Keeps at most TailLines (30) lines and drops the oldest.
            while (_tail.Count > TailLines)
                _tail.Dequeue();
        }
        // Any stderr line mentioning error or failed replaces LastError, while Launch only fills
        // LastError with ??=, so stderr text takes precedence there.
        if (e.Data.Contains("error", StringComparison.OrdinalIgnoreCase) || e.Data.Contains("failed", StringComparison.OrdinalIgnoreCase))
            LastError = e.Data;
    }

    /// <summary>주어진 시간 안에 녹화를 끝내려 애쓴다 — 기다리지 못하면 그대로 둔다.</summary>
    public void EmergencyStop(TimeSpan budget)
    {
        var process = _process;
        if (process is null) return;
        var watch = Stopwatch.StartNew();
        try
        {
            if (process.HasExited) return;
            var capture = _capture;
            if (capture is not null)
            {
                // Synchronous: the capture gets 500 ms to stop. Nothing is disposed and _process
                // is left set.
                capture.Stop(TimeSpan.FromMilliseconds(500));
                process.StandardInput.Close();
            }
            else
            {
                process.StandardInput.WriteLine("q");
                process.StandardInput.Flush();
            }
            // Spends whatever budget is left; for example, with a 2 s budget and 0.5 s used so far
            // it waits up to 1.5 s, then returns whether or not ffmpeg has exited.
            var remaining = budget - watch.Elapsed;
            if (remaining > TimeSpan.Zero)
                process.WaitForExit(remaining);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or Win32Exception) { }
    }

    /// <summary>
    /// Blocks the caller until StopAsync completes; Dispose does the same.
    /// </summary>
    public void Stop() => StopAsync().GetAwaiter().GetResult();

    public void Dispose() => Stop();
}
