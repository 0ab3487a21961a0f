using System;
using System.Runtime.InteropServices;
using System.Text;

namespace AX;

/// <summary>
/// 현재 입력을 받는 데스크톱이 사용자의 기본('Default') 데스크톱인가.
/// 잠금 화면이나 보안 데스크톱에서는 화면을 녹화할 수 없다.
/// </summary>
public static class InputDesktop
{
    const uint DESKTOP_READOBJECTS = 1;
    const int UOI_NAME = 2;

    [DllImport("user32.dll", SetLastError = true)]
    static extern nint OpenInputDesktop(uint flags, bool inherit, uint access);

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool CloseDesktop(nint desktop);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool GetUserObjectInformation(nint handle, int index, StringBuilder info, int length, out int needed);

    /// <summary>True=녹화 가능한 기본 데스크톱. 열 수 없거나 이름을 읽지 못하면 false.</summary>
    public static bool IsUserDesktop()
    {
        // Read access is enough to get the name. Failure returns 0.
        var handle = OpenInputDesktop(0, false, DESKTOP_READOBJECTS);
        if (handle == 0) return false; // 잠금 화면·보안 데스크톱이면 열 수 없다
        try
        {
            var name = new StringBuilder(64);
            // Length is in bytes: 64 chars × 2 = 128. A longer name makes the call fail, which
            // gives false.
            return GetUserObjectInformation(handle, UOI_NAME, name, name.Capacity * sizeof(char), out _)
                && string.Equals(name.ToString(), "Default", StringComparison.OrdinalIgnoreCase);
        }
        finally { CloseDesktop(handle); }
    }
}
