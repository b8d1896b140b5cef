/*
 * Wraps one native flash range. The constructor copies start, end, type and description into
 * fields once, and the other methods forward programming calls to the native range. Release frees
 * the handle and zeroes it, so later calls return false or -1 without reaching native code, and
 * repeated Release or Dispose calls do nothing.
 */
using System.Runtime.InteropServices;
using USB.Core.Umanaged;
using USB.Core.Enums;

namespace USB.Core.Dream;

internal class RangeInfo : IDisposable
{
    private IntPtr _handle;

    public uint RangeStart;
    public uint RangeEnd;
    public string Description = "";
    public RangeType Type;

    public RangeInfo(IntPtr ptr)
    {
        _handle = ptr;
        RangeStart = (uint)DreamRpcC.RangeInfo_GetRangeStart(ptr);
        RangeEnd = (uint)DreamRpcC.RangeInfo_GetRangeEnd(ptr);
        // The native integer is cast to RangeType without checking that it is a defined enum
        // value.
        Type = (RangeType)DreamRpcC.RangeInfo_GetType(ptr);
        GetDescription(ptr);
    }

    private void GetDescription(IntPtr ptr)
    {
        // Description stays empty for a zero pointer, and also for a null native string, because
        // of the ?? below.
        if (ptr == IntPtr.Zero) { return; }
        string? des = Marshal.PtrToStringAnsi(DreamRpcC.RangeInfo_GetDescription(ptr));
        Description = des ?? "";
    }

    public bool ProgramBegin(long Address)
    {
        if (_handle == IntPtr.Zero)
        {
            return false;
        }

        // Address is cast to uint, so values above uint.MaxValue wrap, e.g. 0x100000010 becomes
        // 0x10.
        return DreamRpcC.RangeInfo_ProgramBegin(_handle, (uint)Address);
    }

    /// <summary>
    /// blockData is passed through unchecked and is expected to point to numFrags fragments of
    /// FragWordSize each.
    /// </summary>
    public bool ProgramBlock(IntPtr blockData, uint FragWordSize, uint numFrags)
    {
        if (_handle == IntPtr.Zero)
        {
            return false;
        }

        return DreamRpcC.RangeInfo_ProgramBlock(_handle, blockData, FragWordSize, numFrags);
    }

    public bool ProgramEnd()
    {
        if (_handle == IntPtr.Zero)
        {
            return false;
        }

        return DreamRpcC.RangeInfo_ProgramEnd(_handle);
    }

    public bool ProgrammingDone()
    {
        if (_handle == IntPtr.Zero)
        {
            return false;
        }

        return DreamRpcC.RangeInfo_ProgrammingDone(_handle);
    }

    public int GetFragWordSize()
    {
        if (_handle == IntPtr.Zero)
        {
            return -1;
        }

        return (int)DreamRpcC.RangeInfo_GetFragWordSize(_handle);
    }

    public void Release()
    {
        if (_handle == IntPtr.Zero)
        {
            return;
        }

        DreamRpcC.RangeInfo_Release(_handle);
        _handle = IntPtr.Zero;
    }

    public void Dispose()
    {
        Release();
    }
}
