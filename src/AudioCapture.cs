using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace AX;

/// <summary>
/// 두 출처: 마이크(MicSource) / 시스템 소리(WASAPI 루프백). 둘 다 같은 WAV 줄기에 쓰고, 경로·저장·정지는 같은 흐름.
/// 쌓인 길이 ÷ 바이트 속도를 벽시계에 맞추고, 모자란 곳은 무음으로 채운다. 일시정지한 동안은 벽시계도 멈춘다.
///
/// 시스템 기본을 고르면 어느 기계를 붙박는 게 아니라 기본 장치가 바뀔 때 녹음도 따라간다. 장치를 골라 두었으면
/// 붙박인다. 골라 둔 장치가 뽑혔다가 다시 꽂히면 되찾고, 없으면 기본 장치로 잇는다.
/// </summary>
public sealed partial class AudioCapture : IDisposable
{
    // 캡처 스레드·장치 이벤트·UI 가 함께 쓰니 오가는 모든 경로를 줄 세운다.
    private readonly object _gate = new();

    private readonly System.Diagnostics.Stopwatch _clock = new();
    private readonly List<(string Path, double At)> _parts = new();
    private string _path = "";

    // 진행 중인 전환을 줄 세운다. StopAsync 는 이것을 잡아 전환이 끝나기를 기다린다.
    private readonly object _switchGate = new();
    private Source? _source;
    private WavSink? _writer;
    private bool _microphone;
    private bool _follow;
    private string? _deviceId;
    private double _partStart;
    private bool _trim;

    // 전환마다 새로 받는다. 끊긴 장치가 다시 보내도 지금 토큰이 아니면 받지 않는다.
    private int _token;
    private int _issued;

    // 닫는 중에는 기본 장치 변경·장치 도착·끊김 신고를 무시해 닫히는 장치에 전환이 다시 걸리지 않게 한다.
    private volatile bool _closing;

    // 일시정지하면 닫는 게 아니라 그냥 세워 둔다. 다시 잇는 일이 생기지 않는다.
    private bool _paused;

    private string? _error;

    public string? Error { get => _error ?? _writer?.Failure?.Message; private set => _error = value; }
    public TimeSpan Elapsed => _clock.Elapsed;
    public IReadOnlyList<(string, double)> Parts { get { lock (_gate) return [.. _parts]; } }
    public event Action? PartsChanged;
    public void Start(string path, bool microphone = false, string? deviceId = null)
    {
        Error = null;
        _closing = false;
        _paused = false;
        _path = path;
        _microphone = microphone;
        _deviceId = deviceId;
        lock (_gate) _parts.Clear();
        try
        {
            // The token is issued before the source opens, so callbacks from this source are
            // accepted only once _token is set to it below.
            var source = OpenSource(Interlocked.Increment(ref _issued));

            // 고른 장치가 없거나 잡히지 않았으면 기본 장치를 따라간다.
            _follow = string.IsNullOrEmpty(deviceId) || source.DeviceId != deviceId;
            lock (_gate)
            {
                _source = source;
                _token = source.Token;
                _writer = new WavSink(path, source.Format);
                _parts.Add((path, 0));
                _partStart = 0;
                _trim = true;
                _clock.Restart();
            }

            source.Loopback?.StartRecording();
            AudioDevices.DefaultChanged += OnDefaultChanged;
            AudioDevices.DeviceArrived += OnDeviceArrived;

            // 고른 장치 대신 기본 장치를 잡았으면 알린다.
            Error = SubstituteNote(deviceId, source.DeviceId);
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>마이크나 시스템 소리 장치를 새로 연다. 토큰은 이 단계의 이벤트만 받게 한다.</summary>
    private Source OpenSource(int token)
    {
        if (_microphone)
        {
            var inner = MicSource.Acquire(_deviceId, (buffer, bytes) => OnData(token, buffer, bytes),
                ex => OnSourceStopped(token, ex ?? new IOException("마이크 스트림이 끊겼습니다.")));
            return new Source { Token = token, DeviceId = inner.DeviceId, Format = inner.Format, Mic = inner };
        }
        var device = AudioDevices.Resolve(_deviceId, DataFlow.Render);
        WasapiCapture loopback;
        try { loopback = device == null ? new WasapiLoopbackCapture() : new WasapiLoopbackCapture(device); }
        catch { device?.Dispose(); throw; }
        var source = new Source { Token = token, DeviceId = device?.ID ?? "", Format = loopback.WaveFormat, Loopback = loopback, Device = device };
        loopback.DataAvailable += (_, e) => OnData(token, e.Buffer, e.BytesRecorded);
        loopback.RecordingStopped += (_, e) =>
        {
            // Signalled before the reconnect logic so StopAsync waiting on Stopped is released
            // even when this stop is not the current stage.
            source.Stopped.TrySetResult();
            OnSourceStopped(token, e.Exception ?? new IOException("시스템 소리 스트림이 끊겼습니다."));
        };
        return source;
    }
    private void OnData(int token, byte[] buffer, int bytes)
    {
        lock (_gate)
        {
            if (token != _token || _paused || _writer is not { } writer) return;
            var fmt = writer.WaveFormat;

            // 지금이 줄기의 몇 번째 바이트일까 — 벽시계에서 구한다. 여기에 맞춰 채운다.
            var target = (long)((_clock.Elapsed.TotalSeconds - _partStart) * fmt.AverageBytesPerSecond);
            var skip = 0;
            if (_trim)
            {
                // 첫 조각이 벽시계보다 앞서 쌓이게 되면 넘치는 앞부분은 버린다.
                _trim = false;
                // Drops only the bytes that would push the stream past target; if the stream is
                // behind, skip is 0 and silence fills the gap instead.
                skip = (int)Math.Clamp(bytes - (target - writer.Length), 0, bytes);
                // Rounding down to whole frames keeps channels and samples aligned in the written
                // data.
                skip -= skip % fmt.BlockAlign;
            }
            // Silence leaves room for this buffer, so after the write the stream ends at the
            // wall-clock target.
            FillSilence(writer, target - (bytes - skip));
            writer.Write(buffer, skip, bytes - skip);
        }
    }

    private static readonly byte[] Silence = new byte[8192];

    private static void FillSilence(WavSink writer, long target)
    {
        // Rounded down to whole frames so silence never splits a sample frame.
        target -= target % writer.WaveFormat.BlockAlign;
        // Each chunk is a whole number of frames, so writes stay aligned even when BlockAlign does
        // not divide 8192.
        var chunk = Silence.Length - Silence.Length % writer.WaveFormat.BlockAlign;
        while (writer.Length < target) writer.Write(Silence, 0, (int)Math.Min(chunk, target - writer.Length));
    }

    private sealed class Source : IDisposable
    {
        public required int Token { get; init; }
        public required string DeviceId { get; init; }
        public required WaveFormat Format { get; init; }
        public MicSource.Lease? Mic { get; set; }
        public WasapiCapture? Loopback { get; set; }
        public MMDevice? Device { get; set; }

        /// <summary>루프백이 멈춘 것을 알린다. StopAsync 가 이것을 기다린다.</summary>
        public TaskCompletionSource Stopped { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Stopped is also completed here, so a waiter never hangs on a source that was disposed
        /// without a RecordingStopped event.
        /// </summary>
        public void Dispose() { Mic?.Dispose(); Mic = null; Loopback?.Dispose(); Loopback = null; Device?.Dispose(); Device = null; Stopped.TrySetResult(); }
    }

    private void OnDefaultChanged(DataFlow flow)
    {
        // Only a default change for the same direction as the source matters: capture for the
        // microphone, render for loopback.
        if (_closing || !_follow || flow != (_microphone ? DataFlow.Capture : DataFlow.Render)) return;
        // Switching runs off the device notification thread, so the event callback returns at
        // once.
        Task.Run(() => TrySwitch(false));
    }

    private void OnDeviceArrived(string deviceId)
    {
        string? current;
        lock (_gate) current = _source?.DeviceId;
        if (_closing || !ReturnsToChosen(_deviceId, current, deviceId)) return;
        Task.Run(() => TrySwitch(false));
    }

    /// <summary>고른 장치가 돌아왔고 지금 그 장치를 쓰고 있지 않을 때만 되찾는다.</summary>
    internal static bool ReturnsToChosen(string? chosen, string? current, string arrived)
        => !string.IsNullOrEmpty(chosen) && string.Equals(arrived, chosen, StringComparison.OrdinalIgnoreCase)
           && !string.Equals(current, chosen, StringComparison.OrdinalIgnoreCase);

    /// <summary>고른 기기가 없어 기본 장치를 쓰기 시작할 때만 알린다. 정상 기기에서 거짓 경고가 뜨지 않게 한다.</summary>
    internal static string? SubstituteNote(string? chosen, string current)
        => string.IsNullOrEmpty(chosen) || string.Equals(current, chosen, StringComparison.OrdinalIgnoreCase)
           ? null : "고른 오디오 장치가 빠져 기본 장치로 대신 녹음하는 중입니다";

    /// <summary>현재 단계의 끊김에만 반응한다.</summary>
    private void OnSourceStopped(int token, Exception? error)
    {
        // _token is read without _gate, so Volatile.Read is used to see the latest stage.
        if (_closing || token != Volatile.Read(ref _token)) return;
        Error = error?.Message;
        Task.Run(async () =>
        {
            // 처음엔 짧게, 그다음엔 1초마다, 30번까지 다시 잇는다.
            for (var attempt = 0; attempt < 30 && !_closing && token == Volatile.Read(ref _token); attempt++)
            {
                await Task.Delay(attempt == 0 ? 300 : 1000);
                if (TrySwitch(true)) return;
            }
        });
    }

    public void Pause()
    {
        lock (_gate)
        {
            if (_source == null) return;
            _paused = true;
            // Stopping the clock keeps the paused span out of the byte targets, so no silence is
            // written for it.
            _clock.Stop();
        }
    }

    /// <summary>다시 시작하면 첫 조각에서 벽시계보다 앞서는 앞부분을 버린다.</summary>
    public void Resume()
    {
        lock (_gate)
        {
            if (_source == null || !_paused) return;
            _paused = false;
            // After resume the first buffer may hold sound captured before the resume moment, and
            // trimming removes it.
            _trim = true;
            _clock.Start();
        }
    }

    public async Task StopAsync()
    {
        Source? source;
        lock (_gate) source = _source;
        if (source == null) return;
        // The end time is taken before waiting for the switch and the loopback to stop, so those
        // waits add no trailing silence.
        var end = _clock.Elapsed.TotalSeconds;
        // Set before unsubscribing, so an event already in flight is ignored rather than starting
        // a new switch.
        _closing = true;
        AudioDevices.DefaultChanged -= OnDefaultChanged;
        AudioDevices.DeviceArrived -= OnDeviceArrived;
        try
        {
            // 진행 중인 전환이 끝나기를 기다린다.
            await Task.Run(() => { lock (_switchGate) { } }).ConfigureAwait(false);
            // Read again because a switch finished during the wait may have replaced the source.
            lock (_gate) source = _source;
            if (source?.Loopback is { } loopback)
            {
                loopback.StopRecording();
                // The wait is capped at 10 seconds, so a device that never reports its stop cannot
                // block shutdown.
                await source.Stopped.Task.WaitAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
            }
            if (source != null) { source.Mic?.Dispose(); source.Mic = null; }

            // Dispose 보다 전에. 줄기 끝이 끝낸 벽시계보다 모자라면 모자란 만큼 이어 채운다.
            lock (_gate)
            {
                if (_writer is { } writer)
                {
                    var goal = (long)((end - _partStart) * writer.WaveFormat.AverageBytesPerSecond);
                    FillSilence(writer, goal);
                }
            }
        }
        finally
        {
            // Runs even if the wait times out, so the writer is always closed and the file
            // finished.
            Dispose();
        }
    }

    public void Dispose()
    {
        // Set first so device events or reconnect attempts arriving during teardown do nothing.
        _closing = true;
        AudioDevices.DefaultChanged -= OnDefaultChanged;
        AudioDevices.DeviceArrived -= OnDeviceArrived;
        Source? source;
        WavSink? writer;
        lock (_gate)
        {
            source = _source;
            _source = null;
            writer = _writer;
            _writer = null;
        }
        source?.Dispose();
        writer?.Dispose();
        _clock.Stop();
    }
}
