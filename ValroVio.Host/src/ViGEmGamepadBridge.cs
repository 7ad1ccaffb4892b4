using System.Runtime.InteropServices;

namespace ValroVio.Host;

/// <summary>
/// Drives a virtual Xbox 360 pad through the ViGEm bus driver's native client library
/// (ViGEmClient.dll, its C API). The pad is plugged in on the first gamepad event. When the
/// library or the bus driver is missing, UpdateState returns false and the reason is logged;
/// the attempt is repeated at most every 30 s, so installing the driver later works.
/// </summary>
public sealed class ViGEmGamepadBridge
{
    private const string Lib = "ViGEmClient.dll";
    private const uint VIGEM_ERROR_NONE = 0x20000000;
    private const uint VIGEM_ERROR_BUS_NOT_FOUND = 0xE0000001;
    private const long RetryIntervalMs = 30_000;

    /// <summary>XUSB_REPORT: the XInput gamepad state the bus forwards to the virtual pad.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct XUSB_REPORT
    {
        public ushort wButtons;
        public byte bLeftTrigger;
        public byte bRightTrigger;
        public short sThumbLX, sThumbLY, sThumbRX, sThumbRY;
    }

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern nint vigem_alloc();
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern void vigem_free(nint client);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern uint vigem_connect(nint client);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern void vigem_disconnect(nint client);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern nint vigem_target_x360_alloc();
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern void vigem_target_free(nint target);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern uint vigem_target_add(nint client, nint target);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern uint vigem_target_remove(nint client, nint target);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern uint vigem_target_x360_update(nint client, nint target, XUSB_REPORT report);

    private readonly object _lock = new();
    private nint _client;
    private nint _target;
    private long _lastAttemptMs = long.MinValue;

    /// <summary>Why no virtual pad is available, or null once one is plugged in.</summary>
    private string? _unavailableReason;

    /// <summary>
    /// buttons uses the XInput/XUSB bit layout (DPad 0x1-0x8, Start 0x10, Back 0x20, thumbs
    /// 0x40/0x80, shoulders 0x100/0x200, Guide 0x400, A/B/X/Y 0x1000-0x8000); sticks are -1..1 with
    /// up positive, triggers 0..1. Returns false when no virtual pad could be driven.
    /// </summary>
    public bool UpdateState(uint buttons, double leftX, double leftY, double rightX, double rightY, double leftTrigger, double rightTrigger)
    {
        lock (_lock)
        {
            if (_target == 0 && !TryPlugIn()) return false;
            var report = new XUSB_REPORT
            {
                wButtons = (ushort)(buttons & 0xFFFF),
                bLeftTrigger = ToTrigger(leftTrigger),
                bRightTrigger = ToTrigger(rightTrigger),
                sThumbLX = ToAxis(leftX),
                sThumbLY = ToAxis(leftY),
                sThumbRX = ToAxis(rightX),
                sThumbRY = ToAxis(rightY),
            };
            var rc = vigem_target_x360_update(_client, _target, report);
            if (rc == VIGEM_ERROR_NONE) return true;
            // The bus went away (driver removed or restarted): drop the pad and plug in again later.
            HostLog.Warn($"[Gamepad] vigem_target_x360_update failed 0x{rc:X8}; unplugging virtual pad");
            Unplug();
            return false;
        }
    }

    private bool TryPlugIn()
    {
        var now = Environment.TickCount64;
        if (_lastAttemptMs != long.MinValue && now - _lastAttemptMs < RetryIntervalMs) return false;
        _lastAttemptMs = now;
        try
        {
            _client = vigem_alloc();
            if (_client == 0) return Fail("ViGEmClient 分配失败");
            var rc = vigem_connect(_client);
            if (rc != VIGEM_ERROR_NONE)
                return Fail(rc == VIGEM_ERROR_BUS_NOT_FOUND ? "未安装 ViGEm 虚拟手柄总线驱动" : $"连接 ViGEm 总线失败 (0x{rc:X8})");
            _target = vigem_target_x360_alloc();
            if (_target == 0) return Fail("虚拟 Xbox 360 手柄分配失败");
            rc = vigem_target_add(_client, _target);
            if (rc != VIGEM_ERROR_NONE) return Fail($"插入虚拟 Xbox 360 手柄失败 (0x{rc:X8})");
            _unavailableReason = null;
            HostLog.Info("[Gamepad] Virtual Xbox 360 pad plugged in via ViGEm");
            return true;
        }
        catch (DllNotFoundException)
        {
            return Fail("未找到 ViGEmClient.dll（ViGEm 虚拟手柄客户端库）");
        }
        catch (EntryPointNotFoundException ex)
        {
            return Fail($"ViGEmClient.dll 版本不兼容: {ex.Message}");
        }
    }

    private bool Fail(string reason)
    {
        if (_unavailableReason != reason) HostLog.Warn($"[Gamepad] {reason}; gamepad input is ignored");
        _unavailableReason = reason;
        Unplug();
        return false;
    }

    private void Unplug()
    {
        try
        {
            if (_target != 0)
            {
                vigem_target_remove(_client, _target);
                vigem_target_free(_target);
            }
            if (_client != 0)
            {
                vigem_disconnect(_client);
                vigem_free(_client);
            }
        }
        catch (DllNotFoundException) { }
        _target = 0;
        _client = 0;
    }

    private static short ToAxis(double v) => (short)Math.Round(Math.Clamp(v, -1, 1) * 32767);

    private static byte ToTrigger(double v) => (byte)Math.Round(Math.Clamp(v, 0, 1) * 255);
}
