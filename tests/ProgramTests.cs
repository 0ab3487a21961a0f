using System.Diagnostics;
using Xunit;

namespace AX.Tests;

public class ProgramTests
{
    /// <summary>Runs AX; once it says how it records, types the lines a second apart.</summary>
    static (int Code, string Output) Run(string[] lines, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "AX.dll"));
        foreach (var arg in args) info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        var output = new System.Text.StringBuilder();
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        if (lines.Length > 0) Stage.WaitUntil(() => { lock (output) return output.ToString().Contains("녹화 방식"); }, 20);
        foreach (var line in lines)
        {
            Thread.Sleep(1000);
            process.StandardInput.WriteLine(line);
        }
        process.StandardInput.Close();
        Assert.True(process.WaitForExit(60000));
        process.WaitForExit();
        lock (output) return (process.ExitCode, output.ToString());
    }

    [Fact]
    public void ARecordSessionPausesMovesStopsAndSavesVideoAndSound()
    {
        var video = Path.Combine(Stage.Work, "session.mp4");
        var (code, output) = Run(["p", "m 900 300", "p", "q"], "record", video, "700", "100", "160", "120", "30", "system");

        Assert.Equal(0, code);
        Assert.Contains("녹화 방식: duplication", output);
        Assert.Contains("Paused → Resuming", output);
        Assert.Contains("영역을 900,300 으로 옮겼습니다.", output);
        Assert.Contains("저장했습니다: " + video, output);
        Assert.Contains("Stopping → Idle", output);
        // Four seconds of typing, two of them paused.
        Assert.InRange(Stage.Seconds(video), 1.7, 2.6);
        Assert.InRange(Stage.Seconds(Path.ChangeExtension(video, ".wav")), Stage.Seconds(video) - 0.5, Stage.Seconds(video) + 0.5);
    }

    [Fact]
    public void AWrongCommandPrintsTheUsage()
    {
        var (code, output) = Run([], "record", "x.mp4", "1", "2");
        Assert.Equal(2, code);
        Assert.Contains("사용법", output);
    }
}
