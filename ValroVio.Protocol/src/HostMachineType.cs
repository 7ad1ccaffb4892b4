/*
 * Classifies a host machine's form factor into six kinds, with Unknown as zero.
 */
namespace ValroVio.Protocol;

public enum HostMachineType
{
    Unknown = 0,
    Laptop = 1,
    Desktop = 2,
    Mini = 3,
    AllInOne = 4,
    Virtual = 5,
}
