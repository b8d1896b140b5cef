/*
 * Wraps one native USB device handle. On construction it reads the vendor ID, product ID, release
 * number and three descriptor strings into public fields, and it passes request transactions and
 * reply reads through to the native layer. Once the handle is zero, getters return -1, empty
 * strings, false or a zero pointer. Release frees the handle and then zeroes it, so a second
 * Release does nothing and later calls never reach native code.
 */
using System.Runtime.InteropServices;
using USB.Core.Umanaged;

namespace USB.Core.Dream;

internal class UsbDevice : DreamRpcReferencedInstance
{
    public int VID;
    public int PID;
    public int ReleaseVersion;
    public string SerialNumber = "";
    public string ManuName = "";
    public string ProductName = "";

    public UsbDevice(IntPtr handle)
        : base(handle)
    {
        UpdateInformation();
    }

    /// <summary>
    /// The fields are a snapshot and change only when this method runs again. With a zero handle it
    /// returns early and leaves the earlier values in place.
    /// </summary>
    public void UpdateInformation()
    {
        if (_handle == IntPtr.Zero)
        {
            return;
        }
        VID = GetVendorID();
        PID = GetProductID();
        ReleaseVersion = GetDeviceReleaseNumber();
        SerialNumber = GetSerialNumber();
        ManuName = GetManufacturerName();
        ProductName = GetProductName();
    }

    private int GetVendorID()
    {
        if (_handle == IntPtr.Zero)
        {
            return -1;
        }
        return (int)DreamRpcC.UsbDevice_GetVendorID(_handle);
    }

    private int GetProductID()
    {
        if (_handle == IntPtr.Zero)
        {
            return -1;
        }
        return (int)DreamRpcC.UsbDevice_GetProductID(_handle);
    }

    private int GetDeviceReleaseNumber()
    {
        if (_handle == IntPtr.Zero)
        {
            return -1;
        }
        return (int)DreamRpcC.UsbDevice_GetDeviceReleaseNumber(_handle);
    }

    /// <summary>
    /// PtrToStringAnsi gives null for a zero pointer, and that is mapped to an empty string.
    /// ConnectToDevice treats an empty product name as a device it cannot connect to.
    /// </summary>
    private string GetManufacturerName()
    {
        if (_handle == IntPtr.Zero)
        {
            return "";
        }
        return Marshal.PtrToStringAnsi(DreamRpcC.UsbDevice_ManufactureName(_handle)) ?? "";
    }

    private string GetProductName()
    {
        if (_handle == IntPtr.Zero)
        {
            return "";
        }
        return Marshal.PtrToStringAnsi(DreamRpcC.UsbDevice_GetProductName(_handle)) ?? "";
    }

    private string GetSerialNumber()
    {
        if (_handle == IntPtr.Zero)
        {
            return "";
        }
        return Marshal.PtrToStringAnsi(DreamRpcC.UsbDevice_GetSerialNumber(_handle)) ?? "";
    }

    public bool IsValid()
    {
        if (_handle == IntPtr.Zero)
        {
            return false;
        }
        return DreamRpcC.UsbDevice_IsValid(_handle);
    }

    /// <summary>
    /// All arguments go to the native call unchanged. The manager passes paramSize in bytes and
    /// zero for any unused block or count.
    /// </summary>
    public bool UsbTransact(ushort wRequest, IntPtr parameterBlock, uint paramSize,
        IntPtr dataBlock, uint dataFragByteSize, uint dataFragCount)
    {
        if (_handle == IntPtr.Zero)
        {
            return false;
        }
        return DreamRpcC.UsbDevice_UsbTransact(_handle, wRequest, parameterBlock, paramSize,
            dataBlock, dataFragByteSize, dataFragCount);
    }

    /// <summary>
    /// The word count, reply pointer and status come from the native reply state. The manager
    /// compares the word count with its array length before copying from GetReply's pointer.
    /// </summary>
    public int GetReplyWordCount()
    {
        if (_handle == IntPtr.Zero)
        {
            return -1;
        }

        return (int)DreamRpcC.UsbDevice_GetReplyWordCount(_handle);
    }

    public IntPtr GetReply()
    {
        if (_handle == IntPtr.Zero)
        {
            return IntPtr.Zero;
        }

        return DreamRpcC.UsbDevice_GetReply(_handle);
    }

    public int GetReplyStatus()
    {
        if (_handle == IntPtr.Zero)
        {
            return -1;
        }

        return DreamRpcC.UsbDevice_GetReplyStatus(_handle);
    }

    public override void Release()
    {
        if (_handle == IntPtr.Zero)
        {
            return;
        }

        DreamRpcC.UsbDevice_Release(_handle);
        _handle = IntPtr.Zero;
    }
}
