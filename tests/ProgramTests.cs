/*
 * Runs the built AX.dll as a child process, types commands on its standard input and timestamps
 * each printed line, then bounds the saved video's length by those times. A second test checks
 * that wrong arguments give the usage text and exit code 2.
 */
using System.Diagnostics;
using Xunit;

namespace AX.Tests;

public class ProgramTests
{
    /// <summary>AX run as a process, each line it prints kept with the second it came.</summary>
    sealed class Session
    {
        readonly Process _process;
        readonly Stopwatch _clock = Stopwatch.StartNew();
        readonly List<(double At, string Line)> _lines = [];

        public Session(params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "AX.dll"));
            foreach (var arg in args) info.ArgumentList.Add(arg);
            _process = Process.Start(info)!;
            // The output and error events arrive on separate threads, so both lock the list; a
            // null Data at stream end is kept as an empty line.
            _process.OutputDataReceived += (_, e) => { lock (_lines) _lines.Add((_clock.Elapsed.TotalSeconds, e.Data ?? "")); };
            _process.ErrorDataReceived += (_, e) => { lock (_lines) _lines.Add((_clock.Elapsed.TotalSeconds, e.Data ?? "")); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public string Output { get { lock (_lines) return string.Join("\n", _lines.Select(l => l.Line)); } }

        /// <summary>The second at which a line with this text came.</summary>
        public double WaitFor(string text)
        {
            double? at = null;
            // FirstOrDefault gives a tuple with At 0 when nothing matches, so at > 0 means the
            // line has come.
            Stage.WaitUntil(() => { lock (_lines) at = _lines.FirstOrDefault(l => l.Line.Contains(text)).At; return at > 0; }, 20);
            return at!.Value;
        }

        public double Type(string line)
        {
            _process.StandardInput.WriteLine(line);
            return _clock.Elapsed.TotalSeconds;
        }

        public int End()
        {
            _process.StandardInput.Close();
            Assert.True(_process.WaitForExit(60000));
            // The parameterless WaitForExit also waits for the redirected output to drain, so
            // Output is complete afterwards.
            _process.WaitForExit();
            return _process.ExitCode;
        }
    }

    [Fact]
    public void ARecordSessionPausesMovesStopsAndSavesVideoAndSound()
    {
        var video = Path.Combine(Stage.Work, "session.mp4");
        var session = new Session("record", video, "700", "100", "160", "120", "30", "system");
        var starting = session.WaitFor("Idle → Starting");
        var started = session.WaitFor("녹화 방식: duplication");
        Thread.Sleep(1000);
        session.Type("p");
        var paused = session.WaitFor("Pausing → Paused");
        Thread.Sleep(1500);
        session.Type("m 900 300");
        session.Type("p");
        var resumed = session.WaitFor("Resuming → Recording");
        Thread.Sleep(1000);
        var stopped = session.Type("q");

        Assert.Equal(0, session.End());
        Assert.Contains("영역을 900,300 으로 옮겼습니다.", session.Output);
        Assert.Contains("저장했습니다: " + video, session.Output);
        Assert.Contains("Stopping → Idle", session.Output);
        // The video begins between Starting and the backend's line.
        var pause = resumed - paused;
        // The shortest length counts from the backend's line, the longest from Starting, both less
        // the paused span.
        Assert.InRange(Stage.Seconds(video), stopped - started - pause - 0.4, stopped - starting - pause + 0.4);
        // The sound file, saved beside the video with a .wav extension, must match its length
        // within half a second.
        Assert.InRange(Stage.Seconds(Path.ChangeExtension(video, ".wav")), Stage.Seconds(video) - 0.5, Stage.Seconds(video) + 0.5);
    }

    [Fact]
    public void AWrongCommandPrintsTheUsage()
    {
        // Too few arguments for record: exit code 2 and the usage text.
        var session = new Session("record", "x.mp4", "1", "2");
        Assert.Equal(2, session.End());
        Assert.Contains("사용법", session.Output);
    }
}
