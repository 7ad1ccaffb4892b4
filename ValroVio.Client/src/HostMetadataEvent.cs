namespace ValroVio.Client;

/// <summary>
/// Identity and system information reported by the host after a successful client connection.
/// </summary>
/// <param name="HostName">Machine/user name as reported by the host.</param>
/// <param name="MacAddress">MAC address of the host. May be empty.</param>
/// <param name="Platform">OS platform string.</param>
/// <param name="Model">Hardware model identifier from the host OS.</param>
/// <param name="MachineTypeWire">Wire name for the machine-type category.</param>
/// <param name="OsVersion">OS version string.</param>
public sealed record HostMetadataEvent(
    string   HostName,
    string   MacAddress,
    string   Platform,
    string   Model,
    string   MachineTypeWire,
    string   OsVersion);
