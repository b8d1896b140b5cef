/*
 * Links the USB monitor to the device layer. Each plug or unplug event becomes a list of
 * [manufacturer, product, product ID] string arrays raised through OnDevicesChanged, with null
 * meaning no valid device. ConnectToDevice finds the enumerated device with a given product ID and
 * opens it through a new UsbService. It then wraps the device with LairFactory and tells the
 * monitor which device is in use; ClearDeviceIds and ForceDisconnectDevice undo that.
 */
using LAIR.Core.Device;
using LAIR.Core.Services.Usb;
using LAIR.Helpers;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using USB.Core;


namespace LAIR.Core.Services
{
    public class ConnectionService
    {
        private readonly USBDeviceManager _usbManager;
        private readonly UsbMonitor _usbMonitor;
        public bool _hasValidDevicePresent = false;
        bool _running;

        public event Action<List<string[]>>? OnDevicesChanged;

        public ConnectionService()
        {
            // Every LairDeviceType value, cast to ushort, is accepted as a product ID under
            // Common.USB_VENDOR_ID.
            var validDevs = Enum.GetValues<LairDeviceType>().Select(d => (ushort)d).ToArray();
            _usbManager = USBDeviceManager.Instance;
            _usbMonitor = new UsbMonitor(Common.USB_VENDOR_ID, validDevs);
        }

        public void StartConnectionService()
        {
            // Repeated starts are ignored, so the monitor handler is never subscribed twice.
            if (_running)
                return;
            
            _running = true;
            
            _usbMonitor.OnDeviceChanged += UsbMon_OnDeviceChanged;
            _usbMonitor.StartMonitor();
        }

        public void StopConnectionService()
        {
            _usbMonitor.StopMonitoring();
            _usbMonitor.OnDeviceChanged -= UsbMon_OnDeviceChanged;
            _running = false;
        }
        
        public bool IsServiceRunning()
        {
            return _running;
        }

        private void UsbMon_OnDeviceChanged(bool validDeviceFound)
        {
            _hasValidDevicePresent = validDeviceFound;
            OnDevicesChanged?.Invoke(GetDeviceListStrings());
        }

        public List<string[]>? GetDeviceListStrings()
        {
            if (_hasValidDevicePresent == false)
                return null;

            List<string[]> result = [];
    
            var validDevices = _usbMonitor.GetValidDevices();

            foreach (var device in validDevices)
            {
                // The product ID is written in decimal, and LairManager parses it back with
                // ushort.Parse.
                string?[] deviceInfo =
                [
                    device.Manufacturer,
                    device.Product,
                    device.ProductId.ToString()
                ];
                result.Add(deviceInfo);
            }
        
            return result;
        }

        public LairDevice? ConnectToDevice(ushort pid)
        {
            _usbManager.RefreshDevices();
            
            foreach (var device in _usbManager.AvailableDevices)
            {
                // The first enumerated device with a matching PID wins, and its key is the index
                // passed to the USB layer.
                if (device.Value.PID == pid)
                {
                    return ConnectToDevice(device.Key);
                }
            }
            
            ErrorManager.Report($"[ConServ] No device with PID {pid} found. Could not connect!", ErrorSeverity.High);
            return null;
        }
        
        private LairDevice? ConnectToDevice(int index)
        {
            UsbService comms = new UsbService();
            
            if (comms.ConnectToDevice(index))
            {
                LairDevice device = LairFactory.CreateDevice(comms);
                // Recording the connected device's product and vendor IDs with the monitor is what
                // ClearDeviceIds later resets to null.
                _usbMonitor.SetConnectedDevice((ushort)device.GetDeviceType(), Common.USB_VENDOR_ID);
                return device;
            }

            return null;
        }

        public void ClearDeviceIds()
        {
            _usbMonitor.SetConnectedDevice(null, null);
        }

        public void ForceDisconnectDevice()
        {
            _usbManager.DisconnectDevice();
            
            // Restarting the monitor, clearing the flag and raising null makes listeners empty
            // their device lists.
            _usbMonitor.StopMonitoring();
            _usbMonitor.StartMonitor();
            _hasValidDevicePresent = false;
            OnDevicesChanged?.Invoke(null);
        }
    }
}
