using System.Diagnostics;
using Xunit;

namespace AX.Tests;

public class ProgramTests
{
    static (int Code, string Output) Run(string input, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "AX.dll"));
        foreach (var arg in args) info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        foreach (var line in input.Split('|', StringSplitOptions.RemoveEmptyEntries))
        {
            Thread.Sleep(1000);
            process.StandardInput.WriteLine(line);
        }
        process.StandardInput.Close();
        Assert.True(process.WaitForExit(60000));
        return (process.ExitCode, output.Result + error.Result);
    }

    [Fact]
    public void ARecordSessionPausesMovesStopsAndSavesVideoAndSound()
    {
        var video = Path.Combine(Stage.Work, "session.mp4");
        var run = Stopwatch.StartNew();

        var (code, output) = Run("p|p|m 900 300|q", "record", video, "700", "100", "160", "120", "30", "system");

        Assert.Equal(0, code);
        Assert.Contains("녹화 방식: duplication", output);
        Assert.Contains("Paused → Resuming", output);
        Assert.Contains("영역을 900,300 으로 옮겼습니다.", output);
        Assert.Contains("저장했습니다: " + video, output);
        Assert.Contains("Stopping → Idle", output);
        // One second of the run was paused.
        Assert.InRange(Stage.Seconds(video), run.Elapsed.TotalSeconds - 2, run.Elapsed.TotalSeconds - 1);
        Assert.InRange(Stage.Seconds(Path.ChangeExtension(video, ".wav")), Stage.Seconds(video) - 0.5, Stage.Seconds(video) + 0.5);
    }

    [Fact]
    public void AWrongCommandPrintsTheUsage()
    {
        var (code, output) = Run("", "record", "x.mp4", "1", "2");
        Assert.Equal(2, code);
        Assert.Contains("사용법", output);
    }
}
