/*
 * Holds the user-facing notices shown for capture problems and the COM/DXGI HRESULT codes used in
 * recovery. The notices cover a locked screen outside service mode, stalled capture, an elevated
 * window blocking remote clicks, and a missing audio output device. Each HRESULT has its high bit
 * set, so the unchecked cast stores it as a negative int that compares equal to an HRESULT held as
 * an int.
 */
namespace ValroVio.Protocol;

public static class CaptureRecoveryConstants
{
    public const string NonServiceLockNotice = "电脑已锁屏。要远程解锁，请在 Windows 端开启\"服务模式\"";

    public const string CaptureStalledNotice = "远端画面采集中断，正在恢复…";

    public const string AdminWindowBlockedNotice =
        "电脑当前在操作一个管理员权限窗口，远程点击会被系统拦截。请在 ValroVio 设置里开启'以服务模式运行'，或者先在电脑上切到其他窗口。";

    public const string NoAudioOutputDeviceNotice = "这台电脑没有音频输出设备，无法传输声音";

    // COM/DXGI HRESULT constants used for capture recovery.
    public const int E_FAIL = unchecked((int)0x80004005);
    public const int E_NOINTERFACE = unchecked((int)0x80004002);
    public const int E_ACCESSDENIED = unchecked((int)0x80070005);
    public const int DXGI_ERROR_INVALID_CALL = unchecked((int)0x887A0001);
    public const int DXGI_ERROR_NOT_FOUND = unchecked((int)0x887A0002);
    public const int DXGI_ERROR_UNSUPPORTED = unchecked((int)0x887A0004);
    public const int DXGI_ERROR_DEVICE_REMOVED = unchecked((int)0x887A0005);
    public const int DXGI_ERROR_DEVICE_RESET = unchecked((int)0x887A0007);
    public const int DXGI_ERROR_NOT_CURRENTLY_AVAILABLE = unchecked((int)0x887A0022);
    public const int DXGI_ERROR_ACCESS_LOST = unchecked((int)0x887A0026);
    public const int DXGI_ERROR_WAIT_TIMEOUT = unchecked((int)0x887A0027);
    public const int DXGI_ERROR_SESSION_DISCONNECTED = unchecked((int)0x887A0028);
}
