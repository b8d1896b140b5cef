/*
 * Wraps the native programmer obtained for one device, which reports how many flash ranges there
 * are, the info for each range, the fragment word size and a done flag. Once the handle is zero,
 * each query returns -1, null or false and never reaches native code.
 */
using USB.Core.Umanaged;

namespace USB.Core.Dream;

internal class DreamProgrammer : DreamRpcReferencedInstance
{

    public DreamProgrammer(IntPtr handle)
    : base(handle)
    {
    }

    public int GetFragWordSize()
    {
        if (_handle == IntPtr.Zero)
        {
            return -1;
        }

        return (int)DreamRpcC.DreamProgrammer_GetFragWordSize(_handle);
    }

    public int GetNumRanges()
    {
        if (_handle == IntPtr.Zero)
        {
            return -1;
        }

        return (int)DreamRpcC.DreamProgrammer_GetNumRanges(_handle);
    }

    /// <summary>
    /// The manager loops range from 0 to GetNumRanges minus one. Each non-zero result becomes a new
    /// RangeInfo that owns the native pointer and frees it in its own Release.
    /// </summary>
    public RangeInfo? GetRange(int range)
    {
        if (_handle == IntPtr.Zero)
        {
            return null;
        }

        IntPtr infoptr = DreamRpcC.DreamProgrammer_GetRange(_handle, range);

        if (infoptr == IntPtr.Zero)
        {
            return null;
        }
        else
        {
            return new RangeInfo(infoptr);
        }
    }

    public bool ProgrammingDone()
    {
        if (_handle == IntPtr.Zero)
        {
            return false;
        }

        return DreamRpcC.DreamProgrammer_ProgrammingDone(_handle);
    }

    public override void Release()
    {
        if (_handle != IntPtr.Zero)
        {
            DreamRpcC.DreamProgrammer_Release(_handle);
        }
    }
}
