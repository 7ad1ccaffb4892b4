using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace ValroVio.Host;

/// <summary>
/// Virtual (headless) monitor through an installed Indirect Display Driver. An IDD is a UMDF
/// device of the Display class (service WUDFRd); it is found with SetupAPI, its monitor is added
/// or removed by enabling or disabling the device node, and the new monitor gets the requested
/// mode. With no such device installed the bridge reports the driver absent.
/// </summary>
public static class IndirectDisplayDriverBridge
{
    private static readonly Guid DisplayClassGuid = new("4d36e968-e325-11ce-bfc1-08002be10318");
    private const uint DIGCF_PRESENT = 0x2;
    private const uint SPDRP_HARDWAREID = 0x1, SPDRP_SERVICE = 0x4, SPDRP_DRIVER = 0x9, SPDRP_MFG = 0xB;
    private const uint DIF_PROPERTYCHANGE = 0x12;
    private const uint DICS_ENABLE = 1, DICS_DISABLE = 2, DICS_FLAG_GLOBAL = 1;
    private const uint CM_PROB_DISABLED = 22;
    private const uint DISPLAY_DEVICE_ATTACHED_TO_DESKTOP = 0x1;
    private const uint DM_PELSWIDTH = 0x80000, DM_PELSHEIGHT = 0x100000, DM_DISPLAYFREQUENCY = 0x400000;
    private const int DISP_CHANGE_SUCCESSFUL = 0;
    private const string NotInstalled = "未安装虚拟显示器驱动（Indirect Display Driver），无法创建虚拟屏幕";

    /// <summary>
    /// cbSize must hold the marshalled size before SetupAPI accepts the struct. Reserved is
    /// pointer-sized so the layout matches in 32- and 64-bit processes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct SP_DEVINFO_DATA { public uint cbSize; public Guid ClassGuid; public uint DevInst; public nint Reserved; }
    [StructLayout(LayoutKind.Sequential)]
    private struct SP_PROPCHANGE_PARAMS { public uint HeaderSize; public uint InstallFunction; public uint StateChange; public uint Scope; public uint HwProfile; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAY_DEVICEW
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public uint StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DEVMODEW
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public ushort dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public uint dmFields;
        public int dmPositionX, dmPositionY;
        public uint dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public ushort dmLogPixels;
        public uint dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public uint dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }

    [DllImport("setupapi.dll", SetLastError = true)] private static extern nint SetupDiGetClassDevsW(ref Guid classGuid, nint enumerator, nint hwnd, uint flags);
    [DllImport("setupapi.dll", SetLastError = true)] private static extern bool SetupDiEnumDeviceInfo(nint devs, uint index, ref SP_DEVINFO_DATA data);
    [DllImport("setupapi.dll", SetLastError = true)] private static extern bool SetupDiDestroyDeviceInfoList(nint devs);
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetupDiGetDeviceRegistryPropertyW(nint devs, ref SP_DEVINFO_DATA data, uint property, out uint regType, byte[]? buffer, uint size, out uint required);
    [DllImport("setupapi.dll", SetLastError = true)] private static extern bool SetupDiSetClassInstallParamsW(nint devs, ref SP_DEVINFO_DATA data, ref SP_PROPCHANGE_PARAMS p, int size);
    [DllImport("setupapi.dll", SetLastError = true)] private static extern bool SetupDiCallClassInstaller(uint function, nint devs, ref SP_DEVINFO_DATA data);
    [DllImport("cfgmgr32.dll")] private static extern uint CM_Get_DevNode_Status(out uint status, out uint problem, uint devInst, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool EnumDisplayDevicesW(string? device, uint index, ref DISPLAY_DEVICEW dd, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int ChangeDisplaySettingsExW(string deviceName, ref DEVMODEW devMode, nint hwnd, uint flags, nint param);

    private static readonly object Sync = new();

    /// <summary>
    /// Reports whether a matching device is present and the DriverVersion of the first one. Off
    /// Windows it reports absent without calling SetupAPI.
    /// </summary>
    public static (bool Installed, string? DriverVersion) DetectDriver()
    {
        if (!OperatingSystem.IsWindows()) return (false, null);
        lock (Sync)
        {
            var found = false;
            string? version = null;
            ForEachIndirectDisplayDevice((devs, data, _) =>
            {
                found = true;
                version = ReadDriverVersion(devs, data);
                // Returning false stops after the first device, so with several installed only the
                // first one's version is reported.
                return false;
            });
            return (found, version);
        }
    }

    /// <summary>
    /// Toggles only the first matching device. Active is true only after the mode change succeeds;
    /// disabling always reports false with no error.
    /// </summary>
    public static (bool Active, string? Error) RequestVirtualDisplay(bool enable, int width, int height, int refreshRate)
    {
        lock (Sync)
        {
            // NotInstalled survives only when the visitor never ran. SetDeviceEnabled returns null
            // both on success and when the device was already in the requested state.
            string? error = NotInstalled;
            string? hardwareId = null;
            ForEachIndirectDisplayDevice((devs, data, hwId) =>
            {
                hardwareId = hwId;
                error = SetDeviceEnabled(devs, data, enable);
                return false;
            });
            if (error is not null) return (false, error);
            if (!enable) return (false, null);

            // The monitor appears shortly after the device starts; its adapter carries the
            // device's hardware ID.
            var deadline = Environment.TickCount64 + 5000;
            string? adapter;
            // hardwareId is non-null here, because a null error means the visitor ran and assigned
            // it. Polling every 200 ms for up to 5 s gives about 25 lookups.
            while ((adapter = FindAttachedAdapter(hardwareId!)) is null && Environment.TickCount64 < deadline)
                Thread.Sleep(200);
            // The device is left enabled when no monitor shows up in time.
            if (adapter is null) return (false, "虚拟显示器驱动已启用，但未出现新的显示器");

            // Only the fields flagged in dmFields are applied. The two strings are set so the
            // fixed-size ByValTStr fields marshal, and dmSize tells the API which DEVMODE layout
            // this is.
            var mode = new DEVMODEW
            {
                dmDeviceName = string.Empty, dmFormName = string.Empty, dmSize = (ushort)Marshal.SizeOf<DEVMODEW>(),
                dmFields = DM_PELSWIDTH | DM_PELSHEIGHT | DM_DISPLAYFREQUENCY,
                dmPelsWidth = (uint)width, dmPelsHeight = (uint)height, dmDisplayFrequency = (uint)refreshRate,
            };
            var rc = ChangeDisplaySettingsExW(adapter, ref mode, 0, 0, 0);
            if (rc != DISP_CHANGE_SUCCESSFUL)
                return (false, $"虚拟显示器不支持 {width}×{height}@{refreshRate}Hz (rc={rc})");
            HostLog.Info($"[VirtualDisplay] {adapter} active at {width}x{height}@{refreshRate}Hz");
            return (true, null);
        }
    }

    /// <summary>Calls visit for each present non-Microsoft Display-class device driven by UMDF (WUDFRd) until it returns false.</summary>
    private static void ForEachIndirectDisplayDevice(Func<nint, SP_DEVINFO_DATA, string, bool> visit)
    {
        var guid = DisplayClassGuid;
        var devs = SetupDiGetClassDevsW(ref guid, 0, 0, DIGCF_PRESENT);
        // -1 is INVALID_HANDLE_VALUE. No device is visited then, so callers see the driver as
        // absent.
        if (devs == -1) return;
        try
        {
            var data = new SP_DEVINFO_DATA { cbSize = (uint)Marshal.SizeOf<SP_DEVINFO_DATA>() };
            for (uint i = 0; SetupDiEnumDeviceInfo(devs, i, ref data); i++)
            {
                var service = ReadStringProperty(devs, data, SPDRP_SERVICE);
                if (!string.Equals(service, "WUDFRd", StringComparison.OrdinalIgnoreCase)) continue;
                // Inbox IDDs (the Remote Desktop display adapter) belong to Windows, not to us.
                if (string.Equals(ReadStringProperty(devs, data, SPDRP_MFG), "Microsoft", StringComparison.OrdinalIgnoreCase)) continue;
                var hwId = ReadStringProperty(devs, data, SPDRP_HARDWAREID) ?? string.Empty;
                if (!visit(devs, data, hwId)) return;
            }
        }
        finally { SetupDiDestroyDeviceInfoList(devs); }
    }

    private static string? SetDeviceEnabled(nint devs, SP_DEVINFO_DATA data, bool enable)
    {
        // A failed status query counts as enabled, and so does a device stopped for any problem
        // other than CM_PROB_DISABLED.
        var isDisabled = CM_Get_DevNode_Status(out _, out var problem, data.DevInst, 0) == 0 && problem == CM_PROB_DISABLED;
        if (isDisabled != enable) return null;
        var p = new SP_PROPCHANGE_PARAMS
        {
            HeaderSize = 8,
            InstallFunction = DIF_PROPERTYCHANGE,
            StateChange = enable ? DICS_ENABLE : DICS_DISABLE,
            Scope = DICS_FLAG_GLOBAL,
        };
        if (!SetupDiSetClassInstallParamsW(devs, ref data, ref p, Marshal.SizeOf<SP_PROPCHANGE_PARAMS>())
            || !SetupDiCallClassInstaller(DIF_PROPERTYCHANGE, devs, ref data))
        {
            var err = Marshal.GetLastWin32Error();
            HostLog.Warn($"[VirtualDisplay] Changing device state (enable={enable}) failed err={err}");
            // 5 is ERROR_ACCESS_DENIED, reported as needing administrator rights.
            return err == 5
                ? "切换虚拟显示器需要管理员权限，请在 Windows 端开启\"服务模式\""
                : $"切换虚拟显示器失败 (err={err})";
        }
        return null;
    }

    private static string? FindAttachedAdapter(string hardwareId)
    {
        // The hardware ID list keeps its NUL separators. Only the first ID is compared, as a
        // case-insensitive prefix of each adapter's DeviceID.
        var firstId = hardwareId.Split('\0', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? hardwareId;
        var dd = new DISPLAY_DEVICEW { cb = Marshal.SizeOf<DISPLAY_DEVICEW>() };
        for (uint i = 0; EnumDisplayDevicesW(null, i, ref dd, 0); i++)
        {
            if ((dd.StateFlags & DISPLAY_DEVICE_ATTACHED_TO_DESKTOP) != 0
                && dd.DeviceID.StartsWith(firstId, StringComparison.OrdinalIgnoreCase))
                return dd.DeviceName;
            dd = new DISPLAY_DEVICEW { cb = Marshal.SizeOf<DISPLAY_DEVICEW>() };
        }
        return null;
    }

    private static string? ReadDriverVersion(nint devs, SP_DEVINFO_DATA data)
    {
        // SPDRP_DRIVER is "{class guid}\NNNN", the driver's key under Control\Class.
        var driverKey = ReadStringProperty(devs, data, SPDRP_DRIVER);
        if (string.IsNullOrEmpty(driverKey)) return null;
        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\" + driverKey);
        return key?.GetValue("DriverVersion") as string;
    }

    private static string? ReadStringProperty(nint devs, SP_DEVINFO_DATA data, uint property)
    {
        // The first call only asks for the size, so its false result is expected. required 0 means
        // the property is absent.
        SetupDiGetDeviceRegistryPropertyW(devs, ref data, property, out _, null, 0, out var required);
        if (required == 0) return null;
        var buffer = new byte[required];
        if (!SetupDiGetDeviceRegistryPropertyW(devs, ref data, property, out _, buffer, required, out _)) return null;
        // REG_SZ or REG_MULTI_SZ: the first string up to its terminator is what matters here,
        // except for hardware IDs whose list is kept whole.
        var text = Encoding.Unicode.GetString(buffer);
        // TrimEnd keeps the inner NULs that FindAttachedAdapter splits on: "A\0B\0\0" becomes
        // "A\0B".
        return property == SPDRP_HARDWAREID ? text.TrimEnd('\0') : text.Split('\0')[0];
    }
}
