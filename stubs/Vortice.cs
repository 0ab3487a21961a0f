// Stand-in for the part of Vortice.DXGI, Vortice.Direct3D11, Vortice.DirectX and SharpGen.Runtime
// that AX calls, compiled off Windows in place of the packages, where no DXGI displays or GPU exist.
// Its outputs come from the text file named by the setting AX_DISPLAYS, one a line as
// WIDTHxHEIGHT+X+Y, with " rotated" after a turned one (unset: one 1920x1080 output at 0,0), all on
// one adapter. Its screen refreshes 60 times a second and draws each pixel from its desktop
// coordinates and the frame count: blue = x % 256, green = y % 256, red = frame % 256. A
// duplication made before the file last changed reports access lost.
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.DXGI;

namespace SharpGen.Runtime
{
    public readonly record struct Result(int Code)
    {
        public static readonly Result Ok = new(0);

        public bool Success => Code >= 0;

        public bool Failure => Code < 0;

        public void CheckError()
        {
            if (Failure) throw new SharpGenException(this);
        }
    }

    public sealed class SharpGenException(Result result) : Exception($"HRESULT 0x{result.Code:X8}")
    {
        public Result ResultCode { get; } = result;
    }

    public class ComObject : IDisposable
    {
        /// <summary>Each stand-in object is already every interface that the code asks of it.</summary>
        public T QueryInterface<T>() where T : ComObject => (T)this;

        /// <summary>
        /// Dispose releases nothing in this stub, unlike SharpGen's ComObject, which releases the
        /// native COM reference it holds.
        /// </summary>
        public void Dispose() { }
    }
}

namespace Vortice
{
    public record struct RawRect(int Left, int Top, int Right, int Bottom);

    public record struct Luid(uint LowPart, int HighPart);
}

namespace Vortice.Direct3D
{
    public enum DriverType { Unknown, Hardware }

    public enum FeatureLevel { Level_11_0 = 0xb000 }
}

namespace Vortice.DXGI
{
    public enum Format { Unknown = 0, B8G8R8A8_UNorm = 87 }

    public enum ModeRotation { Unspecified, Identity, Rotate90, Rotate180, Rotate270 }

    public static class ResultCode
    {
        public static readonly Result NotFound = new(unchecked((int)0x887A0002));
        public static readonly Result AccessLost = new(unchecked((int)0x887A0026));
        public static readonly Result WaitTimeout = new(unchecked((int)0x887A0027));
    }

    public static class DXGI
    {
        public static T CreateDXGIFactory1<T>() where T : ComObject => new IDXGIFactory1().QueryInterface<T>();
    }

    public class IDXGIFactory1 : ComObject
    {
        public Result EnumAdapters1(uint adapter, out IDXGIAdapter1 adapterOut)
        {
            adapterOut = new IDXGIAdapter1();
            return adapter == 0 ? Result.Ok : ResultCode.NotFound;
        }
    }

    public struct AdapterDescription1
    {
        public Vortice.Luid Luid;
    }

    public class IDXGIAdapter : ComObject
    {
        static readonly Regex Line = new(@"^(\d+)x(\d+)([+-]\d+)([+-]\d+)( rotated)?$");

        internal static string? File => Environment.GetEnvironmentVariable("AX_DISPLAYS");

        public Result EnumOutputs(uint output, out IDXGIOutput outputOut)
        {
            var lines = string.IsNullOrEmpty(File) ? ["1920x1080+0+0"] : System.IO.File.ReadAllLines(File).Where(l => l.Trim().Length > 0).ToArray();
            outputOut = null!;
            if (output >= lines.Length) return ResultCode.NotFound;
            var m = Line.Match(lines[output].Trim());
            if (!m.Success) throw new FormatException("AX_DISPLAYS 의 줄을 읽지 못했습니다: " + lines[output]);
            int width = int.Parse(m.Groups[1].Value), height = int.Parse(m.Groups[2].Value), x = int.Parse(m.Groups[3].Value), y = int.Parse(m.Groups[4].Value);
            outputOut = new IDXGIOutput1(new OutputDescription
            {
                DeviceName = $@"\\.\DISPLAY{output + 1}",
                DesktopCoordinates = new Vortice.RawRect(x, y, x + width, y + height),
                Rotation = m.Groups[5].Success ? ModeRotation.Rotate90 : ModeRotation.Identity,
            });
            return Result.Ok;
        }
    }

    public class IDXGIAdapter1 : IDXGIAdapter
    {
        public AdapterDescription1 Description1 => new() { Luid = new Vortice.Luid(1, 0) };
    }

    public struct OutputDescription
    {
        public string DeviceName;
        public Vortice.RawRect DesktopCoordinates;
        public ModeRotation Rotation;
    }

    public class IDXGIOutput(OutputDescription description) : ComObject
    {
        public OutputDescription Description { get; } = description;
    }

    public class IDXGIOutput1(OutputDescription description) : IDXGIOutput(description)
    {
        public IDXGIOutputDuplication DuplicateOutput(ComObject? device) => new(Description.DesktopCoordinates);
    }

    public struct OutduplFrameInfo
    {
        public long LastPresentTime;
    }

    public class IDXGIResource : ComObject;

    public class IDXGIOutputDuplication(Vortice.RawRect bounds) : ComObject
    {
        const double Refresh = 60;
        static readonly long Epoch = Stopwatch.GetTimestamp();
        readonly DateTime _made = DateTime.UtcNow;
        readonly Vortice.Direct3D11.ID3D11Texture2D _screen = new(bounds.Right - bounds.Left, bounds.Bottom - bounds.Top);
        long _shown = -1;

        public Result AcquireNextFrame(uint timeoutInMilliseconds, out OutduplFrameInfo frameInfo, out IDXGIResource desktopResource)
        {
            frameInfo = default;
            desktopResource = null!;
            if (!string.IsNullOrEmpty(IDXGIAdapter.File) && System.IO.File.GetLastWriteTimeUtc(IDXGIAdapter.File) > _made) return ResultCode.AccessLost;
            var frame = Math.Max(_shown + 1, (long)(Stopwatch.GetElapsedTime(Epoch).TotalSeconds * Refresh));
            var wait = TimeSpan.FromSeconds(frame / Refresh) - Stopwatch.GetElapsedTime(Epoch);
            if (wait > TimeSpan.FromMilliseconds(timeoutInMilliseconds))
            {
                Thread.Sleep((int)timeoutInMilliseconds);
                return ResultCode.WaitTimeout;
            }
            if (wait > TimeSpan.Zero) Thread.Sleep(wait);
            _shown = frame;
            Draw(frame);
            frameInfo.LastPresentTime = Epoch + (long)(frame / Refresh * Stopwatch.Frequency);
            desktopResource = _screen;
            return Result.Ok;
        }

        void Draw(long frame)
        {
            var pixels = MemoryMarshal.Cast<byte, uint>(_screen.Pixels.AsSpan());
            for (var y = 0; y < _screen.Height; y++)
            {
                var fixedPart = 0xFF000000u | (uint)(frame % 256) << 16 | (uint)((bounds.Top + y) % 256) << 8;
                for (var x = 0; x < _screen.Width; x++) pixels[y * _screen.Width + x] = fixedPart | (uint)((bounds.Left + x) % 256);
            }
        }

        /// <summary>
        /// Always succeeds here, even when no frame is held; DXGI's ReleaseFrame returns an
        /// invalid-call error in that case.
        /// </summary>
        public Result ReleaseFrame() => Result.Ok;
    }
}

namespace Vortice.Direct3D11
{
    [Flags] public enum DeviceCreationFlags { None = 0, BgraSupport = 32 }

    [Flags] public enum BindFlags { None = 0, ShaderResource = 8 }

    public enum ResourceUsage { Default, Immutable, Dynamic, Staging }

    [Flags] public enum CpuAccessFlags { None = 0, Write = 0x10000, Read = 0x20000 }

    public enum MapMode { Read = 1 }

    [Flags] public enum MapFlags { None = 0 }

    public struct MappedSubresource
    {
        public nint DataPointer;
        public uint RowPitch;
    }

    public static class D3D11
    {
        /// <summary>
        /// Every argument is ignored and the call always succeeds with a new device and context,
        /// whereas D3D11CreateDevice can fail, for example on an unsupported feature level.
        /// </summary>
        public static Result D3D11CreateDevice(IDXGIAdapter adapter, DriverType driverType, DeviceCreationFlags flags, FeatureLevel[]? featureLevels,
            out ID3D11Device device, out ID3D11DeviceContext immediateContext)
        {
            device = new ID3D11Device();
            immediateContext = new ID3D11DeviceContext();
            return Result.Ok;
        }
    }

    public class ID3D11Device : ComObject
    {
        /// <summary>
        /// Format, bind flags, usage and CPU access are ignored, so every texture here is 4 bytes a
        /// pixel and readable through Map whatever flags are passed.
        /// </summary>
        public ID3D11Texture2D CreateTexture2D(Format format, uint width, uint height, BindFlags bindFlags = BindFlags.ShaderResource,
            ResourceUsage usage = ResourceUsage.Default, CpuAccessFlags cpuAccessFlags = CpuAccessFlags.None) => new((int)width, (int)height);
    }

    public class ID3D11Resource : IDXGIResource;

    /// <summary>BGRA pixels in pinned memory, so that Map can hand out their address.</summary>
    public class ID3D11Texture2D(int width, int height) : ID3D11Resource
    {
        internal readonly int Width = width, Height = height;
        internal readonly byte[] Pixels = GC.AllocateArray<byte>(width * height * 4, pinned: true);
    }

    public class ID3D11DeviceContext : ComObject
    {
        public void CopyResource(ID3D11Resource dstResource, ID3D11Resource srcResource)
        {
            byte[] to = ((ID3D11Texture2D)dstResource).Pixels, from = ((ID3D11Texture2D)srcResource).Pixels;
            // Copies as many bytes as both arrays hold, where Direct3D 11 requires both resources
            // to match in size and format.
            Buffer.BlockCopy(from, 0, to, 0, Math.Min(to.Length, from.Length));
        }

        public MappedSubresource Map(ID3D11Resource resource, uint subresource, MapMode mode, MapFlags flags)
        {
            var texture = (ID3D11Texture2D)resource;
            // Subresource, mode and flags are ignored, and RowPitch is exactly Width * 4, where a
            // real driver may pad each row so the pitch can be larger.
            return new MappedSubresource { DataPointer = Marshal.UnsafeAddrOfPinnedArrayElement(texture.Pixels, 0), RowPitch = (uint)texture.Width * 4 };
        }

        /// <summary>
        /// Unmap does nothing here, so the pinned address stays readable afterwards, unlike
        /// Direct3D 11, where the pointer is invalid after Unmap.
        /// </summary>
        public void Unmap(ID3D11Resource resource, uint subresource) { }
    }
}
