using System.Runtime.InteropServices;

namespace ValroVio.Host;

public sealed partial class MediaFoundationH264Encoder
{
    /// <summary>
    /// Media type negotiated with the encoder MFT. It derives from IMFAttributes, so every
    /// inherited slot is declared in vtable order; only the setters the encoder uses are typed.
    /// </summary>
    [ComImport, Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFMediaType
    {
        void _AttrGetItem(); void _AttrGetItemType(); void _AttrCompareItem(); void _AttrCompare();
        void _AttrGetUINT32(); void _AttrGetUINT64(); void _AttrGetDouble(); void _AttrGetGUID();
        void _AttrGetStringLength(); void _AttrGetString(); void _AttrGetAllocatedString();
        void _AttrGetBlobSize(); void _AttrGetBlob(); void _AttrGetAllocatedBlob(); void _AttrGetUnknown();
        void _AttrSetItem();
        [PreserveSig] int DeleteItem(ref Guid guidKey);
        void _AttrDeleteAllItems();
        [PreserveSig] int SetUINT32(ref Guid guidKey, uint unValue);
        [PreserveSig] int SetUINT64(ref Guid guidKey, ulong unValue);
        void _AttrSetDouble();
        [PreserveSig] int SetGUID(ref Guid guidKey, ref Guid guidValue);
    }
}
