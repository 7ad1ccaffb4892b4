using System.Runtime.InteropServices;

namespace ValroVio.Host;

/// <summary>
/// Keeps one thread attached to the current input desktop (service mode follows the switch to
/// the lock screen/UAC and back). SetThreadDesktop only succeeds for a thread that owns no
/// windows or hooks, which is why the capture and input threads each hold their own binder.
/// </summary>
public sealed class DesktopThreadBinder : IDisposable
{
    // DESKTOP_READOBJECTS | CREATEWINDOW | CREATEMENU | HOOKCONTROL | JOURNALRECORD |
    // JOURNALPLAYBACK | ENUMERATE | WRITEOBJECTS | SWITCHDESKTOP
    private const uint DesktopAccess = 0x01FF;

    [DllImport("user32.dll", SetLastError = true)] private static extern nint OpenInputDesktop(uint flags, bool inherit, uint access);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool SetThreadDesktop(nint hDesktop);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool CloseDesktop(nint hDesktop);

    private readonly string _label;
    private nint _boundDesktop;
    private string _boundName = string.Empty;
    private bool _disposed;

    public DesktopThreadBinder(string label)
    {
        _label = label;
        _boundName = Win32DesktopInterop.GetCurrentThreadDesktopName();
    }

    public bool IsOnDefaultDesktop => _boundName.Equals("Default", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Binds the calling thread to the input desktop when it is not already there. Returns true
    /// only when the binding changed; prev/cur name the desktops before and after, err the Win32
    /// error of a failed open or bind (0 otherwise).
    /// </summary>
    public bool EnsureOnInputDesktop(out string prevName, out string currentName, out int error)
    {
        prevName = _boundName;
        currentName = _boundName;
        error = 0;
        if (_disposed) return false;

        var desk = OpenInputDesktop(0, false, DesktopAccess);
        if (desk == 0)
        {
            error = Marshal.GetLastWin32Error();
            return false;
        }

        var inputName = Win32DesktopInterop.GetObjectName(desk) ?? string.Empty;
        if (inputName.Equals(_boundName, StringComparison.OrdinalIgnoreCase))
        {
            CloseDesktop(desk);
            return false;
        }

        if (!SetThreadDesktop(desk))
        {
            error = Marshal.GetLastWin32Error();
            CloseDesktop(desk);
            HostLog.Warn($"[Desktop] {_label} thread: SetThreadDesktop({inputName}) failed err={error}");
            return false;
        }

        // The previous handle can only be closed once the thread no longer uses it.
        if (_boundDesktop != 0) CloseDesktop(_boundDesktop);
        _boundDesktop = desk;
        _boundName = inputName;
        currentName = inputName;
        return true;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // CloseDesktop fails harmlessly while the thread is still assigned to the desktop.
        if (_boundDesktop != 0) CloseDesktop(_boundDesktop);
        _boundDesktop = 0;
    }
}
