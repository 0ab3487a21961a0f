using System.Collections.Concurrent;
using System.Globalization;

namespace AX;

/// <summary>콘솔 시작점: 출력 목록, 입력 음량 미터, 화면 녹화.</summary>
public static class Program
{
    const string Usage = """
        사용법:
          AX outputs
          AX meter system|mic [장치ID]
          AX record 영상.mp4 X Y 너비 높이 [FPS=30] [system|mic [장치ID]]
        녹화 중 입력: p 일시정지/다시 시작, m X Y 영역 옮기기, q 또는 빈 줄 끝내기
        """;

    public static async Task<int> Main(string[] args)
    {
        // Args 2 to 5 are the record region. A non-number becomes null, so the record case falls
        // through to the usage. Other commands ignore this list.
        var numbers = args.Skip(2).Take(4).Select(a => int.TryParse(a, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : (int?)null).ToList();
        switch (args)
        {
            case ["outputs"]:
                foreach (var o in DisplayOutputs.List())
                    Console.WriteLine($"{o.Index} {o.Name} {o.Bounds.Left},{o.Bounds.Top} {o.Bounds.Right - o.Bounds.Left}x{o.Bounds.Bottom - o.Bounds.Top}{(o.Rotated ? " 회전됨" : "")}");
                return 0;
            case ["meter", "system" or "mic", ..] when args.Length <= 3:
                Meter(args[1] == "mic", args.ElementAtOrDefault(2));
                return 0;
            // The arguments are record, the video, four numbers, then up to three of FPS, source
            // and device id.
            case ["record", _, _, _, _, _, ..] when args.Length <= 9 && numbers.All(n => n is not null):
                var fps = 30;
                var rest = args.Skip(6).ToList();
                // An FPS is recognised by parsing, since system and mic never parse as numbers.
                if (rest.Count > 0 && int.TryParse(rest[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var given))
                {
                    fps = given;
                    rest.RemoveAt(0);
                }
                // Leaving the switch prints the usage and returns 2.
                if (fps < 1 || rest.Count > 2 || rest.Count > 0 && rest[0] is not ("system" or "mic")) break;
                var region = new ScreenRegion(numbers[0]!.Value, numbers[1]!.Value, numbers[2]!.Value, numbers[3]!.Value);
                return await RecordAsync(Path.GetFullPath(args[1]), region, fps, rest.ElementAtOrDefault(0), rest.ElementAtOrDefault(1));
        }
        Console.Error.WriteLine(Usage);
        return 2;
    }

    /// <summary>100ms 마다 최고 음량을 찍는다. 한 줄을 받거나 입력이 끝나면 멈춘다.</summary>
    static void Meter(bool microphone, string? deviceId)
    {
        using var monitor = new AudioMonitor(microphone);
        monitor.Start(deviceId);
        // ReadLine runs on the pool so the loop can print every 100 ms while it waits. End of
        // input also ends the loop.
        var input = Task.Run(Console.ReadLine);
        while (!input.Wait(100))
        {
            var peak = monitor.Read().ToString("0.000", CultureInfo.InvariantCulture);
            Console.WriteLine(monitor.Error is { } error ? $"{peak} {error}" : peak);
        }
    }

    /// <summary>녹화 한 번. 상태는 모두 RecordingController 를 거쳐 옮긴다.</summary>
    static async Task<int> RecordAsync(string video, ScreenRegion region, int fps, string? audioSource, string? deviceId)
    {
        if (OperatingSystem.IsWindows() && !InputDesktop.IsUserDesktop())
        {
            Console.Error.WriteLine("잠금 화면이나 보안 데스크톱에서는 녹화할 수 없습니다.");
            return 1;
        }
        var controller = new RecordingController();
        controller.Changed += (_, change) => Console.WriteLine($"상태: {change.From} → {change.To}");
        controller.MoveTo(RecordingState.Starting);
        var recorder = new FfmpegRecorder();
        if (!recorder.Start(region, fps, video))
        {
            var fault = recorder.Diagnose();
            Console.Error.WriteLine($"녹화를 시작하지 못했습니다 · {fault.Kind}: {fault.Message}");
            controller.MoveTo(RecordingState.Idle);
            return 1;
        }
        // The first segment is the named video itself. Reconnects add more, and all are merged at
        // the end.
        var segments = new List<string> { video };
        controller.MoveTo(RecordingState.Recording);
        PrintBackend(recorder);
        controller.SegmentOpened(DateTime.UtcNow);

        AudioCapture? audio = null;
        string? audioError = null;
        if (audioSource is not null)
        {
            audio = new AudioCapture();
            var capture = audio;
            capture.PartsChanged += () => Console.WriteLine("소리 조각: " + string.Join(", ", capture.Parts.Select(p => $"{p.Item1} @{p.Item2:0.00}s")));
            try { capture.Start(Path.ChangeExtension(video, ".wav"), audioSource == "mic", deviceId); }
            catch (Exception ex)
            {
                Console.Error.WriteLine("소리를 녹음하지 못합니다 · " + ex.Message);
                audio = null;
            }
        }

        // The handler does not cancel, so the process ends after it. The recorder gets at most 3 s
        // to stop.
        Console.CancelKeyPress += (_, _) =>
        {
            recorder.EmergencyStop(TimeSpan.FromSeconds(3));
            audio?.Dispose();
        };

        var input = new BlockingCollection<string>();
        // Console.ReadLine blocks, so it runs on its own background thread. End of input completes
        // the collection, which ends the loop.
        new Thread(() =>
        {
            while (Console.ReadLine() is { } line) input.Add(line);
            input.CompleteAdding();
        }) { IsBackground = true }.Start();

        var stop = false;
        while (!stop)
        {
            // The 250 ms timeout keeps the state checks below running without input.
            if (input.TryTake(out var line, 250))
            {
                var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                switch (words)
                {
                    // An empty line splits into no words.
                    case [] or ["q"]:
                        stop = true;
                        break;
                    case ["p"] when controller.State == RecordingState.Paused:
                        controller.MoveTo(RecordingState.Resuming);
                        recorder.Resume();
                        audio?.Resume();
                        controller.MoveTo(RecordingState.Recording);
                        break;
                    case ["p"]:
                        // When the controller refuses Pausing, nothing is paused.
                        if (!controller.MoveTo(RecordingState.Pausing)) break;
                        recorder.Pause();
                        audio?.Pause();
                        controller.MoveTo(RecordingState.Paused);
                        break;
                    case ["m", var x, var y] when int.TryParse(x, out var left) && int.TryParse(y, out var top):
                        var moved = recorder.Follow(region with { X = left, Y = top });
                        // region changes only when the recorder moved, so later segments reopen at
                        // the moved place.
                        if (moved) region = region with { X = left, Y = top };
                        Console.WriteLine(moved ? $"영역을 {left},{top} 으로 옮겼습니다." : "영역을 옮기지 못했습니다.");
                        break;
                    default:
                        Console.WriteLine(Usage);
                        break;
                }
            }
            else if (input.IsCompleted) stop = true;
            if (stop) break;

            // An audio error is printed only when it changes.
            if (audio?.Error is { } error && error != audioError) Console.WriteLine("소리: " + error);
            audioError = audio?.Error;
            var now = DateTime.UtcNow;
            switch (controller.State)
            {
                case RecordingState.Recording when !recorder.IsRecording:
                    var fault = recorder.Diagnose();
                    Console.WriteLine($"녹화가 끊겼습니다 · {fault.Kind}: {fault.Message}");
                    // A fatal fault, or a loss that CountLoss rejects, ends the recording.
                    // Otherwise it waits in Lost to reconnect.
                    if (fault.Fatal || !controller.CountLoss(now))
                    {
                        stop = true;
                        break;
                    }
                    await recorder.StopAsync();
                    controller.MoveTo(RecordingState.Pausing);
                    audio?.Pause();
                    controller.MoveTo(RecordingState.Lost);
                    break;
                case RecordingState.Recording when controller.LostTooLong(recorder.CaptureLost, now):
                    Console.WriteLine("화면을 잃었습니다 · " + recorder.CaptureLostReason);
                    controller.MoveTo(RecordingState.Pausing);
                    recorder.Pause();
                    audio?.Pause();
                    controller.MoveTo(RecordingState.Lost);
                    break;
                // The recorder kept running and the screen came back, so the same segment resumes.
                case RecordingState.Lost when recorder.IsRecording && !recorder.CaptureLost:
                    controller.MoveTo(RecordingState.Resuming);
                    recorder.Resume();
                    audio?.Resume();
                    controller.MoveTo(RecordingState.Recording);
                    break;
                case RecordingState.Lost when controller.ReconnectDue(now) && !recorder.IsRecording:
                    // On a secure desktop no segment is opened; the reconnect is tried again
                    // later.
                    if (OperatingSystem.IsWindows() && !InputDesktop.IsUserDesktop())
                    {
                        controller.PostponeReconnect(now + RecordingController.ReconnectRetry);
                        break;
                    }
                    controller.MoveTo(RecordingState.Reconnecting);
                    // For rec.mp4 with one segment so far, this gives rec.1.mp4.
                    var segment = Path.ChangeExtension(video, segments.Count + ".mp4");
                    recorder.Dispose();
                    recorder = new FfmpegRecorder();
                    if (recorder.Start(region, fps, segment))
                    {
                        segments.Add(segment);
                        controller.MoveTo(RecordingState.Recording);
                        audio?.Resume();
                        PrintBackend(recorder);
                        controller.SegmentOpened(now);
                        break;
                    }
                    Console.WriteLine("다시 잇지 못했습니다 · " + recorder.LastError);
                    controller.MoveTo(RecordingState.Lost);
                    // Too many failed reconnects end the recording, and the segments so far still
                    // go to the merge.
                    if (!controller.CountReconnectFailure()) stop = true;
                    else controller.PostponeReconnect(now + RecordingController.ReconnectRetry);
                    break;
            }
        }

        controller.MoveTo(RecordingState.Stopping);
        await recorder.StopAsync();
        if (audio is not null) await audio.StopAsync();
        var result = 0;
        try { Console.WriteLine("저장했습니다: " + await RecordingSegments.MergeAsync(segments, singleIsFinal: false, fps)); }
        catch (Exception ex)
        {
            Console.Error.WriteLine("구간을 합치지 못했습니다 · " + ex.Message);
            // A failed merge gives exit code 1.
            result = 1;
        }
        controller.MoveTo(RecordingState.Idle);
        return result;
    }

    static void PrintBackend(FfmpegRecorder recorder)
    {
        Console.WriteLine("녹화 방식: " + recorder.Backend);
        if (recorder.FallbackReason is { } reason) Console.WriteLine("대신 쓰는 까닭: " + reason);
    }
}
