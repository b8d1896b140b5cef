// Stand-in for LibUsbDotNet (not served by NuGet here): only the members that USB.Core's UsbMonitor calls,
// doing the real work on Linux: the devices are read from sysfs, and TryOpen opens /dev/bus/usb/BBB/DDD.
using System.Collections;
using LibUsbDotNet.Info;

namespace LibUsbDotNet
{
    public interface IUsbDevice
    {
        ushort VendorId { get; }
        ushort ProductId { get; }
        UsbDeviceInfo Info { get; }
        bool TryOpen();
        void Close();
    }
}

namespace LibUsbDotNet.Info
{
    public class UsbDeviceInfo
    {
        public ushort VendorId { get; init; }
        public ushort ProductId { get; init; }
        public string Manufacturer { get; init; } = "";
        public string Product { get; init; } = "";
        public string SerialNumber { get; init; } = "";
    }
}

namespace LibUsbDotNet.LibUsb
{
    public class UsbContext : IDisposable
    {
        private const string SysfsDevices = "/sys/bus/usb/devices";
        private bool _disposed;

        public UsbDeviceCollection List()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var devices = new List<IUsbDevice>();
            // Only Linux sysfs is read here, so where that folder is absent the list is empty,
            // whereas libusb also lists devices on Windows and macOS.
            if (Directory.Exists(SysfsDevices))
            {
                foreach (var path in Directory.GetDirectories(SysfsDevices).Order(StringComparer.Ordinal))
                {
                    if (File.Exists(Path.Combine(path, "idVendor")))
                        devices.Add(new SysfsUsbDevice(path));
                }
            }
            return new UsbDeviceCollection(devices);
        }

        public void Dispose() => _disposed = true;
    }

    public class UsbDeviceCollection(List<IUsbDevice> devices) : IEnumerable<IUsbDevice>, IDisposable
    {
        public void Dispose() => devices.ForEach(device => device.Close());
        public int Count => devices.Count;
        public IEnumerator<IUsbDevice> GetEnumerator() => devices.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    internal class SysfsUsbDevice : IUsbDevice
    {
        private readonly string _path;
        private FileStream? _handle;

        public SysfsUsbDevice(string path)
        {
            _path = path;
            Info = new UsbDeviceInfo
            {
                VendorId = Convert.ToUInt16(Read("idVendor"), 16),
                ProductId = Convert.ToUInt16(Read("idProduct"), 16),
                Manufacturer = Read("manufacturer"),
                Product = Read("product"),
                SerialNumber = Read("serial")
            };
        }

        public ushort VendorId => Info.VendorId;
        public ushort ProductId => Info.ProductId;
        public UsbDeviceInfo Info { get; }

        private string Read(string attribute)
        {
            var file = Path.Combine(_path, attribute);
            return File.Exists(file) ? File.ReadAllText(file).Trim() : "";
        }

        public bool TryOpen()
        {
            try
            {
                var node = $"/dev/bus/usb/{int.Parse(Read("busnum")):D3}/{int.Parse(Read("devnum")):D3}";
                _handle = new FileStream(node, FileMode.Open, FileAccess.ReadWrite);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Close()
        {
            _handle?.Dispose();
            _handle = null;
        }
    }
}
