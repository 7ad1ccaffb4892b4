using System.Runtime.InteropServices;
using Microsoft.Win32;
using ValroVio.Protocol;

namespace ValroVio.Host;

/// <summary>
/// Host description sent with the auth result: brand/model and chassis from the raw SMBIOS table
/// (GetSystemFirmwareTable 'RSMB'), falling back to the BIOS registry key, and the Windows version
/// from CurrentVersion. Hardware does not change while the host runs, so it is read once.
/// </summary>
public static class WindowsHostInfoCollector
{
    private const uint RsmbProvider = 0x52534D42; // 'RSMB'

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(uint provider, uint tableId, byte[]? buffer, uint size);

    private static readonly Lazy<HostInfoPayload> Cached = new(Collect, LazyThreadSafetyMode.ExecutionAndPublication);

    public static HostInfoPayload GetCached() => Cached.Value;

    private static HostInfoPayload Collect()
    {
        // Off Windows (the tests) there is no firmware table or registry, so every field is unknown.
        var windows = OperatingSystem.IsWindows();
        var smbios = windows ? ReadSmbios() : default;
        using var bios = !windows ? null : Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
        var manufacturer = PreferReal(smbios.SystemManufacturer, bios?.GetValue("SystemManufacturer") as string);
        var product = PreferReal(smbios.SystemProductName, bios?.GetValue("SystemProductName") as string);
        var biosVendor = PreferReal(smbios.BiosVendor, bios?.GetValue("BIOSVendor") as string);

        using var cv = !windows ? null : Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        int.TryParse(cv?.GetValue("CurrentBuildNumber") as string, out var build);
        var os = WindowsHostInfoParser.FormatOsVersion(
            cv?.GetValue("ProductName") as string,
            cv?.GetValue("DisplayVersion") as string,
            cv?.GetValue("ReleaseId") as string,
            build);

        return new HostInfoPayload(
            "Windows",
            WindowsHostInfoParser.CleanHardwareModel(manufacturer, product),
            WindowsHostInfoParser.ClassifyMachineType(smbios.ChassisTypes, manufacturer, product, biosVendor),
            os);
    }

    private static WindowsHostInfoParser.SmbiosParsedInfo ReadSmbios()
    {
        var size = GetSystemFirmwareTable(RsmbProvider, 0, null, 0);
        if (size == 0) return default;
        var buffer = new byte[size];
        var read = GetSystemFirmwareTable(RsmbProvider, 0, buffer, size);
        return read == 0 || read > size ? default : WindowsHostInfoParser.ParseRawSmbiosTable(buffer.AsSpan(0, (int)read));
    }

    private static string? PreferReal(string? primary, string? fallback) =>
        WindowsHostInfoParser.IsPlaceholder(primary) ? fallback : primary;
}
