/*
 * Top-level native RPC interface: it hands out device enumerators, a programmer for a given device
 * and a timestamp. Each native result is wrapped in its own referenced instance, and null comes
 * back when the native layer returns a zero pointer.
 */
using USB.Core.Umanaged;

namespace USB.Core.Dream;

internal class DreamRpc : DreamRpcReferencedInstance
{

    public DreamRpc(IntPtr handle)
    : base(handle)
    {
    }

    /// <summary>
    /// Both IDs are forwarded exactly as given, so the ushort.MaxValue defaults reach the native
    /// call unchanged.
    /// </summary>
    public Enumerator? EnumerateCompatibleDevices(ushort vendorID = ushort.MaxValue, ushort productID = ushort.MaxValue)
    {
        IntPtr e = DreamRpcC.EnumerateCompatibleDevices(_handle, vendorID, productID);

        if (e == IntPtr.Zero)
        {
            return null;
        }
        else
        {
            return new Enumerator(e);
        }
    }

    /// <summary>
    /// Both this interface's handle and the device's handle must be non-zero, otherwise null is
    /// returned before any native call.
    /// </summary>
    public DreamProgrammer? GetProgrammer(UsbDevice usbDevice)
    {
        if (_handle == IntPtr.Zero)
        {
            return null;
        }

        IntPtr udevice = usbDevice.GetHandle();

        if (udevice == IntPtr.Zero)
        {
            return null;
        }

        IntPtr prog = DreamRpcC.DreamRpc_GetProgrammer(_handle, udevice);

        if (prog == IntPtr.Zero)
        {
            return null;
        }
        else
        {
            return new DreamProgrammer(prog);
        }
    }

    public double GetTimeStamp()
    {
        if (_handle == IntPtr.Zero)
        {
            return -1;
        }

        return DreamRpcC.DreamRpc_GetTimeStamp(_handle);
    }

    public override void Release()
    {
        if (_handle != IntPtr.Zero)
        {
            DreamRpcC.DreamRpc_Release(_handle);
        }
    }

    public override string ToString()
    {
        return $"Dream RPC {_handle}";
    }
}
