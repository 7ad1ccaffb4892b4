using System.Runtime.InteropServices;

namespace ValroVio.Host;

/// <summary>
/// Desktop and session queries: which desktop receives input (Default, Winlogon for the lock
/// screen/UAC, ...), which desktop the calling thread is on, and the process's session.
/// </summary>
public static class Win32DesktopInterop
{
    private const uint DESKTOP_READOBJECTS = 0x0001;
    private const int UOI_NAME = 2;
    private const int SM_REMOTESESSION = 0x1000;

    [DllImport("user32.dll", SetLastError = true)] private static extern nint OpenInputDesktop(uint flags, bool inherit, uint access);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool CloseDesktop(nint hDesktop);
    [DllImport("user32.dll")] private static extern nint GetThreadDesktop(uint threadId);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll")] private static extern uint GetCurrentProcessId();
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool ProcessIdToSessionId(uint pid, out uint sessionId);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetUserObjectInformationW(nint hObj, int index, char[]? info, int length, out int needed);

    /// <summary>Name of the desktop currently receiving input; "" with the Win32 error on failure.</summary>
    public static string QueryCurrentInputDesktopName(out int error)
    {
        error = 0;
        var desk = OpenInputDesktop(0, false, DESKTOP_READOBJECTS);
        if (desk == 0)
        {
            // Access denied here usually means the secure (Winlogon) desktop is active.
            error = Marshal.GetLastWin32Error();
            return string.Empty;
        }
        try
        {
            return GetObjectName(desk) ?? string.Empty;
        }
        finally { CloseDesktop(desk); }
    }

    public static string GetCurrentThreadDesktopName() =>
        GetObjectName(GetThreadDesktop(GetCurrentThreadId())) ?? string.Empty;

    /// <summary>
    /// True when input goes to a desktop other than Default (lock screen, UAC prompt). A desktop
    /// that cannot be opened is counted as non-default, because only the secure desktop refuses.
    /// </summary>
    public static bool IsInputDesktopNonDefault(out string desktopName, out int error)
    {
        desktopName = QueryCurrentInputDesktopName(out error);
        if (error != 0) return true;
        return !desktopName.Equals("Default", StringComparison.OrdinalIgnoreCase);
    }

    public static uint GetCurrentSessionId() =>
        ProcessIdToSessionId(GetCurrentProcessId(), out var sessionId) ? sessionId : uint.MaxValue;

    public static bool IsRemoteRdpSession() => GetSystemMetrics(SM_REMOTESESSION) != 0;

    internal static string? GetObjectName(nint handle)
    {
        if (handle == 0) return null;
        GetUserObjectInformationW(handle, UOI_NAME, null, 0, out var needed);
        if (needed <= 0) return null;
        var buffer = new char[needed / 2 + 1];
        if (!GetUserObjectInformationW(handle, UOI_NAME, buffer, buffer.Length * 2, out _)) return null;
        return new string(buffer).TrimEnd('\0');
    }
}
