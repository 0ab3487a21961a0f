/*
 * Checks audio capture, metering and WAV writing against the device files under Stage.Devices.
 * Each capture test starts a recorder or meter, drives it through pauses or a vanishing device,
 * then reads the resulting WAV files back with NAudio and compares their length, sample rate and
 * peak. AudioLevel.Peak is also checked on its own with hand-built sample bytes.
 */
using NAudio.Wave;
using Xunit;

namespace AX.Tests;

public class AudioTests
{
    static float FilePeak(string path)
    {
        using var reader = new WaveFileReader(path);
        var bytes = new byte[reader.Length];
        // reader.Length is the data chunk's byte count, so one buffer holds every sample, and only
        // the bytes Read returned are measured.
        return AudioLevel.Peak(bytes, reader.Read(bytes, 0, bytes.Length), reader.WaveFormat);
    }

    static int SampleRate(string path)
    {
        using var reader = new WaveFileReader(path);
        return reader.WaveFormat.SampleRate;
    }

    [Fact]
    public async Task SystemSoundIsRecordedAsLongAsTheRunLessItsPause()
    {
        var path = Path.Combine(Stage.Work, "system.wav");
        var capture = new AudioCapture();
        capture.Start(path, microphone: false, deviceId: "a");
        Thread.Sleep(1000);
        capture.Pause();
        Thread.Sleep(700);
        capture.Resume();
        Thread.Sleep(1000);
        await capture.StopAsync();

        Assert.Null(capture.Error);
        // 1000 ms recorded, 700 ms paused and left out, 1000 ms recorded again gives about 2 s;
        // the range allows for start and stop lag.
        Assert.InRange(Stage.Seconds(path), 1.9, 2.2);
        Assert.InRange(FilePeak(path), 0.45f, 0.55f);
    }

    [Fact]
    public async Task ALostDeviceGoesOnWithTheDefaultInANewPartAndComesBack()
    {
        var chosen = Path.Combine(Stage.Devices, "render", "b.wav");
        var path = Path.Combine(Stage.Work, "switch.wav");
        var capture = new AudioCapture();
        capture.Start(path, microphone: false, deviceId: "b");
        Thread.Sleep(500);

        // Moving the file away makes device "b" disappear, which should open a second part on the
        // default device.
        File.Move(chosen, chosen + ".away");
        Stage.WaitUntil(() => capture.Parts.Count == 2 && capture.Error?.Contains("기본 장치로 대신") == true);
        Thread.Sleep(500);
        File.Move(chosen + ".away", chosen);
        Stage.WaitUntil(() => capture.Parts.Count == 3 && capture.Error is null);
        Thread.Sleep(500);
        // The capture's own clock, so that a slow first start does not count; buffers still arriving
        // while it stops may add to the end.
        var ran = capture.Elapsed.TotalSeconds;
        await capture.StopAsync();
        var closed = capture.Elapsed.TotalSeconds;

        var parts = capture.Parts.Select(p => p.Item1).ToList();
        // Each part keeps its own device's rate: the chosen device's, then the default's, then the
        // chosen one's again after it returns.
        Assert.Equal(new[] { 44100, 48000, 44100 }, parts.Select(SampleRate));
        // The parts together must cover the run as the capture counted it, within 0.1 s at either
        // end.
        Assert.InRange(parts.Sum(Stage.Seconds), ran - 0.1, closed + 0.1);
        Assert.InRange(FilePeak(parts[1]), 0.45f, 0.55f);
    }

    [Fact]
    public void TheMeterReadsTheDevicesPeaksAndSaysWhenNoDeviceIsThere()
    {
        using var system = new AudioMonitor(microphone: false);
        system.Start("a");
        // Read right after Start, with no wait, must already give a level.
        Assert.InRange(system.Read(), 0.3f, 0.55f);

        using var mic = new AudioMonitor(microphone: true);
        mic.Start(null);
        Thread.Sleep(300);
        Assert.InRange(mic.Read(), 0.25f, 0.35f);

        var capture = Path.Combine(Stage.Devices, "capture", "mic.wav");
        File.Move(capture, capture + ".away");
        try
        {
            using var none = new AudioMonitor(microphone: true);
            none.Start("mic");
            // With the device gone, Start reports through Error rather than by throwing.
            Assert.Equal("오디오 장치를 찾지 못했습니다.", none.Error);
        }
        finally { File.Move(capture + ".away", capture); }
    }

    [Fact]
    public void WavSinkFillsInTheHeaderSizesOnDispose()
    {
        var path = Path.Combine(Stage.Work, "sink.wav");
        using (var sink = new WavSink(path, new WaveFormat(8000, 16, 1)))
        {
            sink.Write(new byte[1000], 0, 1000);
            // Writes only the 500 bytes from offset 100, so the total is 1000 + 500 = 1500.
            sink.Write(new byte[600], 100, 500);
            Assert.Equal(1500, sink.Length);
        }

        var file = File.ReadAllBytes(path);
        // The RIFF size at offset 4 counts everything after the "RIFF" tag and the size field
        // itself, hence the file length minus 8.
        Assert.Equal(file.Length - 8, BitConverter.ToInt32(file, 4));
        // The data chunk's size field must sit just before the 1500 data bytes at the end of the
        // file, so the data chunk is the last one written.
        Assert.Equal(1500, BitConverter.ToInt32(file, file.Length - 1500 - 4));
        using var reader = new WaveFileReader(path);
        Assert.Equal(1500, reader.Length);
    }

    [Fact]
    public void AudioLevelReadsFloatAnd16And32BitPcm()
    {
        var half = BitConverter.GetBytes(-0.5f).Concat(BitConverter.GetBytes(2f)).ToArray();
        // The samples are -0.5 and 2.0; the peak is an absolute value capped at 1, and a count of
        // 4 covers only the first sample, giving 0.5.
        Assert.Equal(1f, AudioLevel.Peak(half, 8, WaveFormat.CreateIeeeFloatWaveFormat(48000, 2)));
        Assert.Equal(0.5f, AudioLevel.Peak(half, 4, WaveFormat.CreateIeeeFloatWaveFormat(48000, 2)));
        Assert.Equal(1f, AudioLevel.Peak(BitConverter.GetBytes(short.MinValue), 2, new WaveFormat(48000, 16, 1)));
        // int.MaxValue / 4 + 1 is 2^29, and 2^29 / 2^31 = 0.25.
        Assert.Equal(0.25f, AudioLevel.Peak(BitConverter.GetBytes(int.MaxValue / 4 + 1), 4, new WaveFormat(48000, 32, 1)));
        // 0x400000 would be 0.5 of full scale read as 24-bit; the expected 0 means this width is
        // not read.
        Assert.Equal(0f, AudioLevel.Peak(new byte[] { 0, 0, 64 }, 3, new WaveFormat(48000, 24, 1)));
    }
}
