/*
 * Declares the exports of the native DreamRpc.Wrapper library as flat functions over opaque IntPtr
 * handles. The signatures chain the handles: GetDreamRpcInterface yields a handle that
 * EnumerateCompatibleDevices and DreamRpc_GetProgrammer take. DreamRpc_GetProgrammer pairs that
 * handle with a device handle, and DreamProgrammer_GetRange yields the handles the RangeInfo_*
 * calls use. Each handle kind has a matching _Release export, and the class is internal, so only
 * code in this assembly can call it.
 */
using System;
using System.Runtime.InteropServices;

namespace USB.Core.Umanaged
{
    internal static class DreamRpcC
    {
        /// <summary>
        /// The runtime resolves this name through native library probing and adds the platform's
        /// prefix and extension, so the binary must sit where the loader searches.
        /// </summary>
        private const string LibraryFile = "DreamRpc.Wrapper";

        /// <summary>
        /// No CallingConvention is given, so the platform default (Winapi) applies, and the native
        /// exports must match it.
        /// </summary>
        [DllImport(LibraryFile, EntryPoint = "GetDreamRpcInterface")]
        public static extern IntPtr GetDreamRpcInterface([MarshalAs(UnmanagedType.U4)] UInt32 frameSize);

        /// <summary>
        /// The 0xFFFF defaults are compiled into any caller that omits the arguments; the native
        /// side decides what they match.
        /// </summary>
        [DllImport(LibraryFile, EntryPoint = "EnumerateCompatibleDevices")]
        public static extern IntPtr EnumerateCompatibleDevices(IntPtr dreamRpc, [MarshalAs(UnmanagedType.U2)] UInt16 VendorID = 0xFFFF, [MarshalAs(UnmanagedType.U2)] UInt16 ProductFsID = 0xFFFF);

        [DllImport(LibraryFile, EntryPoint = "DreamRpc_Release")]
        public static extern void DreamRpc_Release(IntPtr _handle);

        /// <summary>
        /// Takes both an interface handle and a device handle; the returned handle has its own
        /// release export, DreamProgrammer_Release.
        /// </summary>
        [DllImport(LibraryFile, EntryPoint = "DreamRpc_GetProgrammer")]
        public static extern IntPtr DreamRpc_GetProgrammer(IntPtr _handle, IntPtr _usbDevice);

        [DllImport(LibraryFile, EntryPoint = "DreamRpc_GetTimeStamp")]
        public static extern double DreamRpc_GetTimeStamp(IntPtr _handle);


        [DllImport(LibraryFile, EntryPoint = "UsbDevice_Release")]
        public static extern void UsbDevice_Release(IntPtr _handle);

        [DllImport(LibraryFile, EntryPoint = "UsbDevice_GetVendorID")]
        public static extern UInt32 UsbDevice_GetVendorID(IntPtr _handle);

        [DllImport(LibraryFile, EntryPoint = "UsbDevice_GetProductID")]
        public static extern UInt32 UsbDevice_GetProductID(IntPtr _handle);

        [DllImport(LibraryFile, EntryPoint = "UsbDevice_GetDeviceReleaseNumber")]
        public static extern UInt32 UsbDevice_GetDeviceReleaseNumber(IntPtr _handle);

        /// <summary>
        /// String results come back as IntPtr, so the runtime neither converts nor frees them, and
        /// callers convert them explicitly.
        /// </summary>
        [DllImport(LibraryFile, EntryPoint = "UsbDevice_ManufactureName")]
        public static extern IntPtr UsbDevice_ManufactureName(IntPtr _handle);

        [DllImport(LibraryFile, EntryPoint = "UsbDevice_GetProductName")]
        public static extern IntPtr UsbDevice_GetProductName(IntPtr _handle);

        [DllImport(LibraryFile, EntryPoint = "UsbDevice_GetSerialNumber")]
        public static extern IntPtr UsbDevice_GetSerialNumber(IntPtr _handle);

        /// <summary>
        /// bool returns use default marshalling as a 4-byte Win32 BOOL, so the native function must
        /// return a 4-byte value.
        /// </summary>
        [DllImport(LibraryFile, EntryPoint = "UsbDevice_IsValid")]
        public static extern bool UsbDevice_IsValid(IntPtr _handle);

        /// <summary>
        /// Sends a parameter block plus a data block described as dataFragCount fragments of
        /// dataFragByteSize bytes; both pointers must stay valid, for example pinned, for the whole
        /// call.
        /// </summary>
        [DllImport(LibraryFile, EntryPoint = "UsbDevice_UsbTransact")]
        public static extern bool UsbDevice_UsbTransact(IntPtr _handle, UInt16 wRequest, IntPtr paramBlock, UInt32 paramSize, IntPtr dataBlock, UInt32 dataFragByteSize, UInt32 dataFragCount);

        [DllImport(LibraryFile, EntryPoint = "UsbDevice_GetReplyWordCount")]
        public static extern UInt32 UsbDevice_GetReplyWordCount(IntPtr _handle);

        [DllImport(LibraryFile, EntryPoint = "UsbDevice_GetReply")]
        public static extern IntPtr UsbDevice_GetReply(IntPtr _handle);

        /// <summary>
        /// Reply status is a signed 16-bit value, while the reply word count and reply pointer are
        /// read through separate exports.
        /// </summary>
        [DllImport(LibraryFile, EntryPoint = "UsbDevice_GetReplyStatus")]
        public static extern Int16 UsbDevice_GetReplyStatus(IntPtr _handle);


        [DllImport(LibraryFile, EntryPoint = "Enumerator_Release")]
        public static extern void Enumerator_Release(IntPtr _handle);

        [DllImport(LibraryFile, EntryPoint = "Enumerator_GetDevice")]
        public static extern IntPtr Enumerator_GetDevice(IntPtr _handle);

        [DllImport(LibraryFile, EntryPoint = "Enumerator_IsValid")]
        public static extern bool Enumerator_IsValid(IntPtr _handle);

        [DllImport(LibraryFile, EntryPoint = "Enumerator_Next")]
        public static extern bool Enumerator_Next(IntPtr _handle);

        [DllImport(LibraryFile, EntryPoint = "DreamRcm_Release")]
        public static extern void DreamRcm_Release(IntPtr _handle);




        [DllImport(LibraryFile, EntryPoint = "DreamProgrammer_Release")]
        public static extern void DreamProgrammer_Release(IntPtr _handle);

        [DllImport(LibraryFile, EntryPoint = "DreamProgrammer_GetFragWordSize")]
        public static extern UInt32 DreamProgrammer_GetFragWordSize(IntPtr _handle);

        [DllImport(LibraryFile, EntryPoint = "DreamProgrammer_GetNumRanges")]
        public static extern UInt32 DreamProgrammer_GetNumRanges(IntPtr _handle);

        /// <summary>
        /// iRange is a signed Int32 while DreamProgrammer_GetNumRanges returns UInt32, so callers
        /// cast the index.
        /// </summary>
        [DllImport(LibraryFile, EntryPoint = "DreamProgrammer_GetRange")]
        public static extern IntPtr DreamProgrammer_GetRange(IntPtr _handle, Int32 iRange);

        [DllImport(LibraryFile, EntryPoint = "DreamProgrammer_ProgrammingDone")]
        public static extern bool DreamProgrammer_ProgrammingDone(IntPtr _handle);




        [DllImport(LibraryFile, EntryPoint = "RangeInfo_Release")]
        public static extern void RangeInfo_Release(IntPtr _handle);

        /// <summary>
        /// Range bounds come back as signed 64-bit values.
        /// </summary>
        [DllImport(LibraryFile, EntryPoint = "RangeInfo_GetRangeStart")]
        public static extern Int64 RangeInfo_GetRangeStart(IntPtr _handle);

        [DllImport(LibraryFile, EntryPoint = "RangeInfo_GetRangeEnd")]
        public static extern Int64 RangeInfo_GetRangeEnd(IntPtr _handle);

        [DllImport(LibraryFile, EntryPoint = "RangeInfo_GetType")]
        public static extern Int32 RangeInfo_GetType(IntPtr _handle);

        [DllImport(LibraryFile, EntryPoint = "RangeInfo_GetDescription")]
        public static extern IntPtr RangeInfo_GetDescription(IntPtr _handle);

        /// <summary>
        /// Address is 32-bit; USBThread passes the range start in words here.
        /// </summary>
        [DllImport(LibraryFile, EntryPoint = "RangeInfo_ProgramBegin")]
        public static extern bool RangeInfo_ProgramBegin(IntPtr _handle, UInt32 Address);

        /// <summary>
        /// BlockData must cover FragWordSize*NumFrags words, that is FragWordSize*2*NumFrags bytes;
        /// USBThread pins and zero-pads its buffer to meet this.
        /// </summary>
        [DllImport(LibraryFile, EntryPoint = "RangeInfo_ProgramBlock")]
        public static extern bool RangeInfo_ProgramBlock(IntPtr _handle, IntPtr BlockData, UInt32 FragWordSize, UInt32 NumFrags);

        [DllImport(LibraryFile, EntryPoint = "RangeInfo_ProgramEnd")]
        public static extern bool RangeInfo_ProgramEnd(IntPtr _handle);

        [DllImport(LibraryFile, EntryPoint = "RangeInfo_ProgrammingDone")]
        public static extern bool RangeInfo_ProgrammingDone(IntPtr _handle);

        /// <summary>
        /// Fragment size in words; USBThread doubles it to get bytes before sizing its buffer.
        /// </summary>
        [DllImport(LibraryFile, EntryPoint = "RangeInfo_GetFragWordSize")]
        public static extern UInt32 RangeInfo_GetFragWordSize(IntPtr _handle);
    }
}
