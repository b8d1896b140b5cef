/*
 * Cursor over compatible devices from the native enumerator. GetDevice wraps the current position,
 * Next advances and returns false once no device remains, and IsValid checks the native cursor.
 */
using USB.Core.Umanaged;

namespace USB.Core.Dream;

internal class Enumerator : DreamRpcReferencedInstance
{

    public Enumerator(IntPtr handle)
    : base(handle)
    {
    }

    /// <summary>
    /// Each call returns a new wrapper around the current device, and the manager releases each one
    /// itself.
    /// </summary>
    public UsbDevice? GetDevice()
    {
        if (_handle == IntPtr.Zero)
        {
            return null;
        }

        IntPtr usbDevice = DreamRpcC.Enumerator_GetDevice(_handle);

        if (usbDevice == IntPtr.Zero)
        {
            return null;
        }

        return new UsbDevice(usbDevice);
    }

    public bool Next()
    {
        if (_handle == IntPtr.Zero)
        {
            return false;
        }

        return DreamRpcC.Enumerator_Next(_handle);
    }

    public bool IsValid()
    {
        return _handle != IntPtr.Zero && DreamRpcC.Enumerator_IsValid(_handle);
    }

    public override void Release()
    {
        if (_handle != IntPtr.Zero)
        {
            DreamRpcC.Enumerator_Release(_handle);
        }
    }
}
