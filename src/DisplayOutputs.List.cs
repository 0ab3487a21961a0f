using Vortice.DXGI;

namespace AX;

public static partial class DisplayOutputs
{
    /// <summary>모든 어댑터의 모든 출력.</summary>
    public static IReadOnlyList<Output> List()
    {
        var outputs = new List<Output>();
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        // Each loop ends at the first index that fails, which DXGI returns past the last adapter
        // or output.
        for (var a = 0u; factory.EnumAdapters1(a, out var adapter).Success; a++)
        {
            using (adapter)
            {
                var luid = adapter.Description1.Luid;
                for (var o = 0u; adapter.EnumOutputs(o, out var output).Success; o++)
                {
                    using (output)
                    {
                        var d = output.Description;
                        // o counts within its adapter only. Rotated is true for quarter turns
                        // alone.
                        outputs.Add(new Output(d.DeviceName, luid, (int)a, (int)o, d.DesktopCoordinates,
                            d.Rotation is ModeRotation.Rotate90 or ModeRotation.Rotate270));
                    }
                }
            }
        }
        return outputs;
    }
}
