using System.Diagnostics;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using MapFlags = Vortice.Direct3D11.MapFlags;
using ResultCode = Vortice.DXGI.ResultCode;

namespace AX;

/// <summary>
/// 첫 어댑터의 한 출력을 DXGI 화면 복제로 떠서, 녹화 영역의 BGRA 프레임을 녹화 fps 로 FFmpeg 의 stdin 에 쓴다.
/// 화면이 그대로면 마지막 프레임을 다시 쓰고, 일시정지한 동안은 아무것도 쓰지 않는다.
/// </summary>
public sealed class DesktopCapture : IDisposable
{
    /// <summary>
    /// Only adapter 0 is opened, so _outputIndex counts outputs of the first adapter only. _width
    /// and _height never change; MoveTo shifts only _x and _y.
    /// </summary>
    readonly int _outputIndex;
    readonly int _width;
    readonly int _height;
    readonly double _interval;
    readonly Stopwatch _clock;
    /// <summary>
    /// _gate guards _x, _y, _next and _pausedAt between the capture thread and callers of Pause,
    /// Resume and MoveTo.
    /// </summary>
    readonly object _gate = new();
    readonly ManualResetEventSlim _firstWritten = new(false);
    readonly byte[] _frame;
    int _x;
    int _y;
    RawRect _bounds;
    IDXGIOutput1? _output;
    ID3D11Device? _device;
    ID3D11DeviceContext? _context;
    ID3D11Texture2D? _staging;
    IDXGIOutputDuplication? _duplication;
    Thread? _thread;
    Stream? _stream;
    volatile bool _stopping;
    double _next;
    /// <summary>
    /// -1 means not paused; otherwise it holds the clock time of the first Pause.
    /// </summary>
    double _pausedAt = -1;
    double _retryAt;
    long _presentedAt;

    public DesktopCapture(int outputIndex, ScreenRegion region, int fps, Stopwatch clock)
    {
        _outputIndex = outputIndex;
        _x = region.X;
        _y = region.Y;
        _width = region.Width;
        _height = region.Height;
        // An fps below 1 counts as 1. At 30 fps the interval is 1/30 ≈ 0.0333 s.
        _interval = 1d / Math.Max(1, fps);
        _clock = clock;
        // Four bytes a pixel: a 1280x720 region takes 3,686,400 bytes, written whole for every
        // frame.
        _frame = new byte[_width * _height * 4];
    }

    /// <summary>첫 프레임을 쓴 Clock 시각(초).</summary>
    public double StartedAt { get; private set; }

    /// <summary>첫 프레임이 화면에 나온 뒤 쓰이기까지 걸린 시간(초). 모르면 0.</summary>
    public double Latency { get; private set; }

    public string? Error { get; private set; }

    /// <summary>FFmpeg 쪽에 쓰지 못해 멈췄다.</summary>
    public bool SinkFailed { get; private set; }

    /// <summary>화면 복제를 잃었다(해상도 변경, 보안 데스크톱). 다시 만들 때까지 마지막 프레임을 쓴다.</summary>
    public bool Lost { get; private set; }

    public string? LostReason { get; private set; }

    /// <summary>캡처 스레드가 오류로 끝났다.</summary>
    public event EventHandler? Broken;

    /// <summary>화면 복제를 열고 캡처 스레드를 돌린 뒤 첫 프레임을 쓸 때까지 기다린다.</summary>
    public bool Start(Stream stream)
    {
        try
        {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            factory.EnumAdapters1(0, out var adapter).CheckError();
            using (adapter)
            {
                adapter.EnumOutputs((uint)_outputIndex, out var output).CheckError();
                using (output) _output = output.QueryInterface<IDXGIOutput1>();
                // With an explicit adapter, Direct3D 11 requires DriverType.Unknown.
                // DuplicateOutput needs a device on the adapter that owns the output.
                D3D11.D3D11CreateDevice(adapter, DriverType.Unknown, DeviceCreationFlags.BgraSupport, null!, out _device, out _context).CheckError();
            }
            _bounds = _output.Description.DesktopCoordinates;
            // The constructor kept the region as given, so it can only be clamped once the
            // output's bounds are known.
            MoveTo(_x, _y);
            // Staging covers the whole output so every CopyResource fits. The region is cut from
            // it on the CPU.
            _staging = _device!.CreateTexture2D(Format.B8G8R8A8_UNorm, (uint)(_bounds.Right - _bounds.Left), (uint)(_bounds.Bottom - _bounds.Top),
                bindFlags: BindFlags.None, usage: ResourceUsage.Staging, cpuAccessFlags: CpuAccessFlags.Read);
            _duplication = _output.DuplicateOutput(_device);
        }
        catch (Exception ex)
        {
            Error = "화면 복제를 열지 못했습니다 · " + ex.Message;
            return false;
        }

        _stream = stream;
        _thread = new Thread(Run) { IsBackground = true, Name = "AX desktop capture" };
        _thread.Start();
        var limit = Stopwatch.StartNew();
        while (!_firstWritten.Wait(20))
        {
            if (!_thread.IsAlive || limit.Elapsed > TimeSpan.FromSeconds(10))
            {
                Error ??= "화면 복제가 첫 프레임을 내놓지 않습니다.";
                return false;
            }
        }
        return true;
    }

    void Run()
    {
        try
        {
            var haveImage = false;
            while (!_stopping)
            {
                // Before the first image, or while paused, it polls in 100 ms steps. Otherwise it
                // waits only until the next frame is due: 20 ms when _next is 2.000 and the clock
                // reads 1.980.
                var wait = haveImage && _pausedAt < 0 ? Math.Max(0, (int)((_next - _clock.Elapsed.TotalSeconds) * 1000)) : 100;
                // Once set, this stays true. Timeouts and a lost duplication then leave the last
                // image in staging to be written again.
                haveImage |= Grab(wait);
                if (!haveImage) continue;
                if (!_firstWritten.IsSet)
                {
                    // The schedule starts at the first image, not at clock zero, so the startup
                    // delay produces no catch-up frames.
                    _next = _clock.Elapsed.TotalSeconds;
                    // Both clocks are QueryPerformanceCounter ticks on Windows.
                    Latency = _presentedAt > 0 ? Math.Max(0, (double)(Stopwatch.GetTimestamp() - _presentedAt) / Stopwatch.Frequency) : 0;
                }
                // Frames that fell behind are written again so the video keeps the wall clock's length.
                while (!_stopping && _clock.Elapsed.TotalSeconds >= _next)
                {
                    lock (_gate)
                    {
                        // This is checked under the lock, so a Pause that lands between frames
                        // ends the catch-up loop at once.
                        if (_pausedAt >= 0) break;
                        CopyRegion();
                        _next += _interval;
                    }
                    // The frame is written outside the lock so a slow pipe does not hold up Pause,
                    // Resume or MoveTo.
                    if (!Write()) return;
                }
            }
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            Broken?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>새 화면이 있으면 staging 에 옮긴다. 잃은 복제는 0.5초마다 다시 만든다.</summary>
    bool Grab(int timeoutMs)
    {
        if (_duplication is null)
        {
            Thread.Sleep(timeoutMs);
            if (_clock.Elapsed.TotalSeconds < _retryAt) return false;
            _retryAt = _clock.Elapsed.TotalSeconds + 0.5;
            try { _duplication = _output!.DuplicateOutput(_device); }
            catch (SharpGenException) { return false; }
            Lost = false;
            LostReason = null;
        }

        var result = _duplication.AcquireNextFrame((uint)timeoutMs, out var info, out var resource);
        if (result == ResultCode.WaitTimeout) return false;
        if (result == ResultCode.AccessLost)
        {
            LostReason = "화면 복제를 잃었습니다(화면 모드 변경이나 보안 데스크톱)";
            Lost = true;
            _retryAt = _clock.Elapsed.TotalSeconds + 0.5;
            // After access is lost, DXGI requires the duplication to be released and made again.
            _duplication.Dispose();
            _duplication = null;
            return false;
        }
        result.CheckError();
        try
        {
            using var texture = resource.QueryInterface<ID3D11Texture2D>();
            _context!.CopyResource(_staging!, texture);
            // DXGI gives 0 when only the pointer changed, so the last real present time is kept.
            if (info.LastPresentTime != 0) _presentedAt = info.LastPresentTime;
            return true;
        }
        finally
        {
            resource.Dispose();
            // The frame must be released before the next AcquireNextFrame call.
            _duplication.ReleaseFrame();
        }
    }

    void CopyRegion()
    {
        var map = _context!.Map(_staging!, 0, MapMode.Read, MapFlags.None);
        try
        {
            var row = _width * 4;
            // Staging starts at the output's top-left. With output Left 1920 and _x 2000, the
            // region begins at column 80, byte 320 of each row.
            var source = map.DataPointer + (_y - _bounds.Top) * (nint)map.RowPitch + (_x - _bounds.Left) * 4;
            // RowPitch may exceed the row's width, so rows are copied one at a time.
            for (var line = 0; line < _height; line++)
                Marshal.Copy(source + line * (nint)map.RowPitch, _frame, line * row, row);
        }
        finally { _context.Unmap(_staging!, 0); }
    }

    bool Write()
    {
        try
        {
            _stream!.Write(_frame);
            _stream.Flush();
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            // Only pipe failures end the thread here; other exceptions reach Run's catch.
            SinkFailed = true;
            Error = "FFmpeg 에 프레임을 쓰지 못했습니다 · " + ex.Message;
            Broken?.Invoke(this, EventArgs.Empty);
            return false;
        }
        if (!_firstWritten.IsSet)
        {
            StartedAt = _clock.Elapsed.TotalSeconds;
            _firstWritten.Set();
        }
        return true;
    }

    /// <summary>at: Clock 시각(초).</summary>
    public void Pause(double at)
    {
        // A second Pause keeps the first time, so Resume shifts the schedule by the whole pause.
        lock (_gate) if (_pausedAt < 0) _pausedAt = at;
    }

    /// <summary>멈춘 동안만큼 프레임 일정을 미룬다.</summary>
    public void Resume(double at)
    {
        lock (_gate)
        {
            if (_pausedAt < 0) return;
            // A pause from 10.0 to 12.5 s moves the next frame 2.5 s later, so the pause leaves no
            // catch-up frames.
            _next += at - _pausedAt;
            _pausedAt = -1;
        }
    }

    /// <summary>데스크톱 좌표로 영역을 옮긴다. 출력 밖으로는 나가지 않는다.</summary>
    public void MoveTo(int x, int y)
    {
        lock (_gate)
        {
            // When the region is wider than the output, Max keeps the range non-empty and x goes
            // to Left. On output 0..1920 with width 800, x 1500 becomes 1120.
            _x = Math.Clamp(x, _bounds.Left, Math.Max(_bounds.Left, _bounds.Right - _width));
            _y = Math.Clamp(y, _bounds.Top, Math.Max(_bounds.Top, _bounds.Bottom - _height));
        }
    }

    public void Stop() => Stop(Timeout.InfiniteTimeSpan);

    /// <summary>캡처 스레드를 세우고 많아야 timeout 만큼 기다린다.</summary>
    public void Stop(TimeSpan timeout)
    {
        _stopping = true;
        var thread = _thread;
        // The capture thread never joins itself, so a Broken handler that calls Stop does not wait
        // on itself forever.
        if (thread is not null && thread != Thread.CurrentThread) thread.Join(timeout);
    }

    public void Dispose()
    {
        // The thread is stopped before the objects it uses are released. The stream given to Start
        // is not disposed here.
        Stop();
        _duplication?.Dispose();
        _staging?.Dispose();
        _context?.Dispose();
        _device?.Dispose();
        _output?.Dispose();
        _firstWritten.Dispose();
    }
}
