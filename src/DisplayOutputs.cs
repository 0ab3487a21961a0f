using System.Linq;
using Vortice;
using Vortice.DXGI;

namespace AX;

/// <summary>
/// 출력(모니터) 목록과, 화면 영역이 어느 출력에서 오는지.
/// 첫 어댑터의 회전되지 않은 출력만 대상으로 본다.
/// </summary>
public static partial class DisplayOutputs
{
    public readonly record struct Output(
        string Name,
        Luid Luid,
        int Adapter,
        int Index,
        RawRect Bounds,
        bool Rotated);

    /// <summary>화면 영역을 통째로 담는 출력의 (인덱스, cropX, cropY). 그런 출력이 없으면 null.</summary>
    public static (int Index, int CropX, int CropY)? Locate(ScreenRegion region)
    {
        // The first output that fully contains the region wins. A region spanning two outputs gets
        // null.
        foreach (var o in List())
        {
            if (o.Adapter != 0 || o.Rotated) continue;
            var b = o.Bounds;
            // Right and Bottom are exclusive, so a region ending exactly on the edge still fits.
            // Crop is relative to the output, e.g. X 2000 on an output starting at 1920 gives
            // cropX 80.
            if (region.X >= b.Left && region.Y >= b.Top && region.X + region.Width <= b.Right && region.Y + region.Height <= b.Bottom)
                return (o.Index, region.X - b.Left, region.Y - b.Top);
        }
        return null;
    }

    /// <summary>화면 영역이 어느 한 출력 전체와 정확히 같은가.</summary>
    public static bool IsWholeOutput(ScreenRegion region) => List().Any(
        o => o.Adapter == 0 && !o.Rotated && o.Bounds.Left == region.X && o.Bounds.Top == region.Y && o.Bounds.Right - o.Bounds.Left == region.Width && o.Bounds.Bottom - o.Bounds.Top == region.Height);
}
