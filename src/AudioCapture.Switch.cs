namespace AX;

public sealed partial class AudioCapture
{
    /// <summary>
    /// 새 장치로 옮긴다 — 따라가는 기본 장치가 바뀌었을 때, 고른 장치가 돌아왔을 때, 끊긴 뒤 다시 이을 때.
    /// 포맷이 같으면 같은 WAV 에 이어 쓰고, 다르면 지금 조각을 지금까지 무음으로 채워 끝내고 옆에 새 조각을 연다.
    /// </summary>
    private bool TrySwitch(bool reconnect)
    {
        lock (_switchGate)
        {
            if (_closing) return false;
            Source? source = null;
            try
            {
                source = OpenSource(Interlocked.Increment(ref _issued));
                // Buffers that arrive before _token names this source are dropped by OnData.
                source.Loopback?.StartRecording();
            }
            catch (Exception ex)
            {
                source?.Dispose();
                if (reconnect) Error = ex.Message;
                return false;
            }

            Source? old;
            WavSink? ended = null;
            lock (_gate)
            {
                if (_closing || _writer is not { } writer)
                {
                    source.Dispose();
                    return false;
                }
                old = _source;
                if (!source.Format.Equals(writer.WaveFormat))
                {
                    var now = _clock.Elapsed.TotalSeconds;
                    FillSilence(writer, (long)((now - _partStart) * writer.WaveFormat.AverageBytesPerSecond));
                    ended = writer;
                    var part = Path.ChangeExtension(_path, _parts.Count + Path.GetExtension(_path));
                    _writer = new WavSink(part, source.Format);
                    _parts.Add((part, now));
                    _partStart = now;
                }
                _source = source;
                _token = source.Token;
                _trim = true;
            }
            old?.Dispose();
            ended?.Dispose();

            _follow = string.IsNullOrEmpty(_deviceId) || source.DeviceId != _deviceId;
            Error = SubstituteNote(_deviceId, source.DeviceId);
            if (ended != null) PartsChanged?.Invoke();
            return true;
        }
    }
}
