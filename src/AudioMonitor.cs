/*
 * Reports a live peak level for a microphone or a playback device without recording anything. For
 * a microphone it holds a MicSource lease whose data callback raises _peak, and Read hands back
 * that peak and resets it; for playback it reads the device's own meter. Read also drives
 * recovery: after a default-device change, or once a dead source's retry delay has passed, it
 * stops and restarts on the same device id. Start skips reopening the same id while it is running
 * or within three seconds of a failure.
 */
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace AX;

/// <summary>
/// 입력 감시는 녹음하지 않는다 — 최고 음량만 센다.
///
/// 마이크는 MicSource 를 빌려 들어오는 조각의 최고 음량을 세고, 시스템 소리는 장치의 음량 미터를 읽는다.
/// </summary>
public sealed class AudioMonitor : IDisposable
{
    private readonly bool _microphone;
    private MicSource.Lease? _lease;
    private MMDevice? _device;
    private volatile float _peak;
    private volatile bool _dead;
    private volatile bool _restart;
    private readonly object _gate = new();

    // "" 는 시스템 기본을 뜻한다.
    private string _deviceId = "";
    private DateTime _retryAfter = DateTime.MinValue;

    public AudioMonitor(bool microphone)
    {
        _microphone = microphone;
        AudioDevices.DefaultChanged += OnDefaultChanged;
    }

    // "시스템 기본" 감시는 기본이 바뀌면 새 쪽을 열어 따라간다. 뽑힌 쪽을 잡고 있으면 미터가 언제까지나 0 이다.
    private void OnDefaultChanged(DataFlow flow) { if (_deviceId == "" && flow == (_microphone ? DataFlow.Capture : DataFlow.Render)) _restart = true; }
    public string? Error { get; private set; }

    private bool IsRunning => !_dead && (_microphone ? _lease != null : _device != null);
    public void Start(string? deviceId)
    {
        deviceId ??= "";
        if (IsRunning && _deviceId == deviceId) return;
        // Same id still inside the retry window: returns without reopening, so repeated Start
        // calls after a failure don't hammer the device.
        if (_deviceId == deviceId && DateTime.UtcNow < _retryAfter) return;
        Stop();
        _deviceId = deviceId;
        Error = null;
        try
        {
            if (!_microphone)
            {
                _device = AudioDevices.Resolve(deviceId, DataFlow.Render);
                if (_device == null) { Error = "오디오 장치를 찾지 못했습니다."; Fail(); }
                return;
            }

            _lease = MicSource.Acquire(deviceId, OnData, ex => { if (ex != null) Error = ex.Message; _dead = true; });
        }
        catch (Exception ex) { Error = ex.Message; Stop(); Fail(); }
    }

    private void Fail() => _retryAfter = DateTime.UtcNow.AddSeconds(3);
    public float Read()
    {
        if (_restart || (_dead && DateTime.UtcNow >= _retryAfter))
        {
            _restart = false;
            var id = _deviceId;
            Stop();
            // Clearing the delay lets the Start call below pass its retry check; Fail then re-arms
            // it whether that Start worked or not.
            _retryAfter = DateTime.MinValue;
            Start(id);
            Fail();   // 다시 잇기는 3초에 한 번까지만 한다
        }

        if (_microphone)
        {
            var read = _peak;
            // Resetting after each read makes every call return the loudest sample since the
            // previous Read.
            _peak = 0;
            return read;
        }

        try { return _device?.AudioMeterInformation.MasterPeakValue ?? 0; }
        catch (Exception ex) when (ex is COMException or InvalidOperationException) { _dead = true; return 0; }
    }
    private void OnData(byte[] buffer, int bytes)
    {
        var format = _lease?.Format;
        if (format == null) return;
        _peak = Math.Max(_peak, AudioLevel.Peak(buffer, bytes, format));
    }

    public void Stop()
    {
        lock (_gate)
        {
            _lease?.Dispose();
            _lease = null;
            _device?.Dispose();
            _device = null;
            _peak = 0;
            _dead = false;
        }
    }

    public void Dispose()
    {
        AudioDevices.DefaultChanged -= OnDefaultChanged;
        Stop();
    }
}
