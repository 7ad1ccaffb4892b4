/*
 * Tells whether a viewer left explicitly, went to the background, or for an unknown reason.
 */
namespace ValroVio.Protocol;

public enum ViewerLeavingKind
{
    Unknown = 0,
    Explicit = 1,
    Background = 2,
}
