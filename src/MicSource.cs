using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace AX;

/// <summary>
/// 마이크를 여는 곳 — 장치마다 WasapiCapture를 하나만 열고, 여러 쪽이 그것을 나눠 쓴다.
///
/// 왜 굳이 모음이 있는가: 여러 채널이 같은 마이크를 쓸 수 있는데, 채널마다 각자 장치를 열면
/// 한 채널이 닫을 때 옆 채널까지 흔들린다. 그래서 한 번 열어 놓은 것을 손잡이(Lease)로
/// 나눠 주고, 마지막 손잡이가 놓일 때에만 장치를 닫는다.
/// </summary>
public static class MicSource
{
    /// <summary>장치마다 열린 입력 하나. 끊기면 모음에서 빠지고 쥔 쪽들에 알린다.</summary>
    internal sealed class Line : IDisposable
    {
        public readonly string Id;
        private readonly MMDevice _device;
        private readonly WasapiCapture _capture;

        /// <summary>닫기 시작했다는 표시 — 이때는 RecordingStopped를 고장으로 읽지 않는다.</summary>
        public volatile bool Closing;

        public WaveFormat Format => _capture.WaveFormat;

        /// <summary>락 없이 읽는 스냅샷 — 바꿀 때는 Gate 안에서 통째로 갈아 끼운다.</summary>
        public volatile Lease[] Leases = [];

        public Line(MMDevice device)
        {
            Id = device.ID;
            _device = device;
            _capture = new WasapiCapture(device)
            {
                // 공유 모드로 연다 — 장치를 독점하지 않는다.
                ShareMode = AudioClientShareMode.Shared,
            };
            _capture.DataAvailable += (_, e) =>
            {
                // This loops over a snapshot of the array, so a lease removed during the loop
                // still gets this buffer but no later ones.
                foreach (var lease in Leases)
                {
                    try { lease.OnData(e.Buffer, e.BytesRecorded); }
                    catch (Exception ex)
                    {
                        // 버퍼를 쓰다 터진 받는 쪽은 뺀다 — 한 채널 때문에 옆 채널의 녹음이 멈추지 않게.
                        lock (Gate) Leases = Leases.Where(l => l != lease).ToArray();
                        lease.OnStopped(ex);
                    }
                }
            };
            _capture.RecordingStopped += (_, e) =>
            {
                // Release sets Closing before disposing, so the stop caused by our own
                // StopRecording is not reported to users as a failure.
                if (Closing) return;
                // This only removes the entry while the map still holds this line, so a newer line
                // opened for the same id stays in place.
                lock (Gate) Forget(this);
                // The leases stay in the array; each one still runs Release when its holder
                // disposes it.
                foreach (var lease in Leases) lease.OnStopped(e.Exception);
            };
            try { _capture.StartRecording(); }
            catch { _capture.Dispose(); throw; }
        }

        public void Dispose()
        {
            try { _capture.StopRecording(); }
            catch (Exception ex) when (ex is InvalidOperationException or COMException) { }
            _capture.Dispose();
            _device.Dispose();
        }
    }

    /// <summary>콜백은 캡처 스레드에서 불린다 — 일을 오래 붙들고 있지 말 것.</summary>
    public delegate void DataHandler(byte[] buffer, int bytes);

    /// <summary>마이크를 쥔 손잡이 하나 — 끝날 때 놓는다.</summary>
    public sealed class Lease : IDisposable
    {
        internal readonly Line Line;
        internal readonly DataHandler OnData;
        internal readonly Action<Exception?> OnStopped;
        private int _released;

        internal Lease(Line line, DataHandler onData, Action<Exception?> onStopped)
        {
            Line = line; OnData = onData; OnStopped = onStopped;
        }

        public WaveFormat Format => Line.Format;
        public string DeviceId => Line.Id;

        public void Dispose()
        {
            // Exchange lets only the first Dispose call Release, even when several threads dispose
            // the lease at once.
            if (Interlocked.Exchange(ref _released, 1) == 0) Release(this);
        }
    }

    private static readonly object Gate = new();
    private static readonly Dictionary<string, Line> Open = new();

    /// <summary>
    /// 장치를 열어 손잡이를 돌려준다 — 이미 열려 있으면 같은 입력을 나눠 준다(마이크는 하나).
    /// 포맷은 받는 쪽이 Format으로 읽는다.
    /// </summary>
    /// <exception cref="InvalidOperationException">장치를 찾지 못했다.</exception>
    public static Lease Acquire(string deviceId, DataHandler onData, Action<Exception?> onStopped)
    {
        lock (Gate)
        {
            var device = AudioDevices.Resolve(deviceId, DataFlow.Capture)
                ?? throw new InvalidOperationException("오디오 장치를 찾지 못했습니다.");
            if (!Open.TryGetValue(device.ID, out var line))
            {
                // If the capture fails to start, the device is closed and nothing is added to
                // Open.
                try { line = new Line(device); }
                catch { device.Dispose(); throw; }
                Open[line.Id] = line;
            }
            else device.Dispose();  // 같은 것이 이미 있으면 새로 연 것을 닫는다
            var lease = new Lease(line, onData, onStopped);
            // The array is swapped as a whole so the capture thread reads either the old snapshot
            // or the new one, never a half-built array.
            line.Leases = [.. line.Leases, lease];
            return lease;
        }
    }

    private static void Release(Lease lease)
    {
        var line = lease.Line;
        lock (Gate)
        {
            line.Leases = line.Leases.Where(l => l != lease).ToArray();
            if (line.Leases.Length > 0) return;   // 다른 채널이 아직 쓴다 — 열린 채로
            line.Closing = true;
            Forget(line);
        }
        // The device is stopped outside the lock so Gate is not held while capture shuts down.
        line.Dispose();
    }

    private static void Forget(Line line)
    {
        if (Open.TryGetValue(line.Id, out var cur) && cur == line) Open.Remove(line.Id);
    }
}

/// <summary>
/// 인터리브드 버퍼의 피크를 [0,1]로 잰다 — 32비트 float, 16비트·32비트 정수 PCM을 읽고,
/// 그 밖의 포맷은 0이다.
/// </summary>
public static class AudioLevel
{
    public static float Peak(byte[] buffer, int bytes, WaveFormat format)
    {
        float peak = 0f;
        if (format.BitsPerSample == 32 && format.Encoding == WaveFormatEncoding.IeeeFloat)
            for (int i = 0; i + 4 <= bytes; i += 4)
                peak = Math.Max(peak, Math.Abs(BitConverter.ToSingle(buffer, i)));
        else if (format.BitsPerSample == 16)
            for (int i = 0; i + 2 <= bytes; i += 2)
                peak = Math.Max(peak, Math.Abs(BitConverter.ToInt16(buffer, i) / 32768f));
        else if (format.BitsPerSample == 32)
            for (int i = 0; i + 4 <= bytes; i += 4)
                peak = Math.Max(peak, Math.Abs(BitConverter.ToInt32(buffer, i) / 2147483648f));
        // Float samples can exceed 1; integer minimums map to exactly 1, for example -32768/32768.
        return Math.Clamp(peak, 0f, 1f);
    }
}
