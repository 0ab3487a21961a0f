/*
 * Sets up a shared environment before any test runs: a temp work folder, a displays file listing
 * two outputs and a rotated one, sine WAV files under render and capture folders, and a stubs
 * folder first on PATH. Helpers synthesise WAVs, read media durations and poll conditions.
 */
using System.Runtime.CompilerServices;
using AX.Media;
using NAudio.Wave;
using Xunit;

// The stand-ins read their settings from the process environment, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AX.Tests;

/// <summary>The stand-ins' settings for every test: stubs/ first on PATH, two outputs and a rotated one, WAV devices.</summary>
static class Stage
{
    public static readonly string Root = FindRoot();
    public static readonly string Work = Directory.CreateTempSubdirectory("ax-tests-").FullName;
    public static readonly string Displays = Path.Combine(Work, "displays.txt");
    public static readonly string Devices = Path.Combine(Work, "devices");

    /// <summary>
    /// ModuleInitializer runs this once when the assembly loads, so every test sees these
    /// variables; stubs comes before the inherited PATH, so its executables win over same-named
    /// ones.
    /// </summary>
    [ModuleInitializer]
    internal static void Set()
    {
        File.WriteAllLines(Displays, ["640x480+0+0", "640x480+640+0", "480x640+1280+0 rotated"]);
        Environment.SetEnvironmentVariable("AX_DISPLAYS", Displays);
        Environment.SetEnvironmentVariable("AX_AUDIO_DEVICES", Devices);
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Sine(Path.Combine(Devices, "render", "a.wav"), 48000, 2, 0.5f);
        Sine(Path.Combine(Devices, "render", "b.wav"), 44100, 1, 0.25f);
        Sine(Path.Combine(Devices, "capture", "mic.wav"), 16000, 1, 0.3f);
    }

    static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "AX.csproj"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    /// <summary>One second of a 440 Hz sine as 16-bit PCM.</summary>
    public static void Sine(string path, int rate, int channels, float amplitude)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var writer = new WaveFileWriter(path, new WaveFormat(rate, 16, channels));
        // Writes rate frames, so the file lasts one second, and each channel gets the same sample;
        // for example, a.wav gets 48000 frames of two samples.
        for (var i = 0; i < rate; i++)
            for (var c = 0; c < channels; c++)
                writer.WriteSample(amplitude * MathF.Sin(2 * MathF.PI * 440 * i / rate));
    }

    public static double Seconds(string path) => MediaTools.DurationAsync(path).GetAwaiter().GetResult();

    public static void WaitUntil(Func<bool> condition, double seconds = 5)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        // Polls every 20 ms and fails the test with "timed out" once the deadline has passed (five
        // seconds by default).
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            Thread.Sleep(20);
        }
    }
}
