/*
 * Classifies the local network's NAT behaviour, with Unknown as the zero default.
 */
namespace ValroVio.Protocol;

public enum LocalNatType
{
    Unknown = 0,
    OpenInternet = 1,
    ConeNat = 2,
    SymmetricNat = 3,
}
