/*
 * Polls the USB bus through LibUsbDotNet once per second and reports when devices matching one
 * vendor ID and a set of product IDs come and go. StartMonitor launches a fire-and-forget async
 * loop. Only when the listed device count changes does CheckForValidDevices open each matching
 * device, record its descriptor strings and raise OnDeviceChanged with whether any were found.
 * SetConnectedDevice marks a device whose presence stops rescans from replacing the lists.
 * StopMonitoring only mutes the event, while Dispose ends the loop and disposes the context.
 */
using LibUsbDotNet;
using LibUsbDotNet.LibUsb;

namespace USB.Core;

public class UsbDeviceMonitorInfo
{
    public ushort VendorId { get; set; }
    public ushort ProductId { get; set; }
    public string Manufacturer { get; set; } = string.Empty;
    public string Product { get; set; } = string.Empty;
    public string SerialNumber { get; set; } = string.Empty;

    public static UsbDeviceMonitorInfo FromLibUsbInfo(LibUsbDotNet.Info.UsbDeviceInfo devInfo)
    {
        return new UsbDeviceMonitorInfo()
        {
            Manufacturer = devInfo.Manufacturer,
            Product = devInfo.Product,
            SerialNumber = devInfo.SerialNumber,
            VendorId = devInfo.VendorId,
            ProductId = devInfo.ProductId
        };
    }
}

public class UsbMonitor : IDisposable
{
    private const int _pollTimeInMS = 1000;

    private List<UsbDeviceMonitorInfo> _devices = new List<UsbDeviceMonitorInfo>();
    private List<string[]> _deviceStrings = new List<string[]>();
    private int _lastDeviceCount = 0;

    private readonly UsbContext _context = new UsbContext();
    /// <summary>
    /// Set by SetConnectedDevice; while they are null, no listed device can match them.
    /// </summary>
    private ushort? _connectedPID = null;
    private int? _connectedVID = null;

    /// <summary>
    /// _stopTask only mutes OnDeviceChanged. _stopMonitor is set only by Dispose and ends the loop.
    /// </summary>
    private bool _stopTask = false;
    private bool _stopMonitor = false;
    private bool _isRunning = false;
    ushort _vendorId;
    ushort[] _productId;
    private UsbDeviceCollection? _deviceCollection;

    public event Action<bool>? OnDeviceChanged;

    public UsbMonitor(ushort vendorId, ushort[] productIds)
    {
        _vendorId = vendorId;
        _productId = productIds;
    }

    /// <summary>
    /// Resets the count and unmutes events even when already running, so the next poll rescans if
    /// any device is present. Only the first call starts a loop.
    /// </summary>
    public void StartMonitor()
    {
        _lastDeviceCount = 0;
        _stopTask = false;

        if(_isRunning)
        {
            return;
        }

        _isRunning = true;
        MonitorLoop();
    }

    /// <summary>
    /// Runs until Dispose sets _stopMonitor, and the flag is checked after each delay. The previous
    /// collection is disposed before each new listing.
    /// </summary>
    private async void MonitorLoop()
    {
        while (!_stopMonitor)
        {
            await Task.Delay(_pollTimeInMS);
            if (_stopMonitor) break;
            _deviceCollection?.Dispose();
            _deviceCollection = _context.List();

            // Only a change in the total count of devices from any vendor triggers a rescan, e.g.
            // going from 7 to 8. Swapping one device for another keeps the count at 7, so no
            // rescan runs.
            if (_deviceCollection.Count != _lastDeviceCount)
            {
                _lastDeviceCount = _deviceCollection.Count;

                CheckForValidDevices(_deviceCollection);
            }
        }
    }

    public void StopMonitoring()
    {
        _stopTask = true;
    }

    private void CheckForValidDevices(UsbDeviceCollection dev)
    {
        bool devicesIsValid = false;
        // If the marked connected device is still listed, nothing is cleared or raised, and the
        // previous lists stay as they were.
        foreach (IUsbDevice device in dev)
        {
            // Check valid devices pid and if there connected ignore
            if (device.ProductId == _connectedPID &&
                device.VendorId == _connectedVID)
            {
                return;
            }
        }

        // Clear last device strings
        _deviceStrings.Clear();
        _devices.Clear();

        foreach (IUsbDevice device in dev)
        {
            if (device.VendorId == _vendorId && _productId.Contains(device.ProductId))
            {
                // Descriptor strings are read only from devices that open. Devices that fail to
                // open, or that lack a manufacturer or product string, are skipped.
                if (device.TryOpen())
                {
                    if(device.Info.Manufacturer == null || device.Info.Product == null)
                    {
                        device.Close();
                        continue;
                    }

                    // The strings are kept in the order manufacturer, product, serial number.
                    string[] data = new string[3] { device.Info.Manufacturer, device.Info.Product, device.Info.SerialNumber };
                    _devices.Add(UsbDeviceMonitorInfo.FromLibUsbInfo(device.Info));
                    device.Close();
                    _deviceStrings.Add(data);

                    devicesIsValid = true;
                }
            }
        }

        // In case of fail
        if (!devicesIsValid)
        {
            // Resetting to 0 makes the next poll rescan whenever any device is attached. This lets
            // a matching device that could not be opened yet be retried every second.
            _lastDeviceCount = 0;
        }

        if (!_stopTask)
        {
            // Also raised with false, so listeners learn when no matching device remains.
            OnDeviceChanged?.Invoke(devicesIsValid);
        }
    }

    /// <summary>
    /// Returns the live list, which the next rescan clears and refills.
    /// </summary>
    public List<string[]> GetValidDeviceStrings()
    {
        return _deviceStrings;
    }

    public List<UsbDeviceMonitorInfo> GetValidDevices()
    {
        return _devices;
    }

    public void SetConnectedDevice(ushort? PID, ushort? VID)
    {
        _connectedPID = PID;
        _connectedVID = VID;
    }

    /// <summary>
    /// The loop stops at its next wake-up without listing again, while the context is disposed
    /// straight away.
    /// </summary>
    public void Dispose()
    {
        _stopMonitor = true;
        StopMonitoring();
        _context.Dispose();
        GC.SuppressFinalize(this);
    }
}
