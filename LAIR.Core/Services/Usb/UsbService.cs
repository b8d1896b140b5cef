/*
 * Implements the device communication interface over the shared USBDeviceManager. A request is
 * sent, then the RPC status is read, then the reply words are read if one is expected; each
 * request method returns early when no device is open. A single static lock spans all instances so
 * that one request's send and reply read cannot interleave with another's. ConnectToDevice sets
 * the connected flag, and the USB manager's DeviceDisconnected event clears it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using LAIR.Core.Device;
using LAIR.Helpers;
using USB.Core;
using USB.Core.Devices;
using USB.Core.Enums;

namespace LAIR.Core.Services.Usb 
{
    public class UsbService : ICommunicationService
    {
        private readonly USBDeviceManager _usbManager;
        private bool _isConnected;
        /// <summary>
        /// Because the lock is static, it serialises traffic across every UsbService instance;
        /// methods that call each other take it again on the same thread.
        /// </summary>
        private static readonly Lock _lock = new();
        private int _deviceIndex = -1;

        public UsbService()
        {
            _usbManager = USBDeviceManager.Instance;
            // Any disconnect the manager reports marks this service disconnected, after which
            // requests return NoDevice, −1 or null.
            _usbManager.DeviceDisconnected += DisconnectFromDevice;
        }

        public bool ConnectToDevice(int index)
        {
            try
            {
                _usbManager.ConnectToDevice(index);

                // An open that throws is reported and returns false; an open that completes
                // without setting CurrentDevice also returns false, but without a report.
                if (_usbManager.CurrentDevice == null)
                    return false;
                
                _deviceIndex = index;
                _isConnected = true;
            }
            catch (Exception)
            {
                ErrorManager.Report("Failed to connect to USB device.");
                return false;
            }

            return true;
        }

        public bool IsConnected() => _isConnected;
        
        public void DisconnectFromDevice()
        {
            _isConnected = false;
        }

        public int GetFirmwareVersion()
        {
            if (!_isConnected)
                return -1;

            lock (_lock)
            {
                SendMessage(UsbProtocol.USB_GETVERSION);

                short[] version = new short[1];
                // The first reply word is the version, and any status other than Success from
                // GetReply yields −1.
                if (GetReply(version) != MessageStatus.Success)
                {
                    ErrorManager.Report("[USB] Failed to get Firmware Version!");
                    return -1;
                }

                return version[0];
            }
        }
        
        private MessageStatus GetMessageStatus()
        {
            if (!_isConnected)
                return MessageStatus.NoDevice;

            lock (_lock)
            {
                var status = MessageStatus.Success;
                var reply = _usbManager.GetReplyStatus();
                // Any RPC status other than success is reported and mapped to InvalidReply; the
                // raw value appears only in the report.
                if (reply != Status.USBRPC_STATUS_SUCCESS)
                {
                    ErrorManager.Report($"[USB] Invalid RPC response {reply}");
                    status = MessageStatus.InvalidReply;
                }

                return status;
            }
        }

        public MessageStatus SendMessage(UsbProtocol protocol)
        {
            if (!_isConnected)
                return MessageStatus.NoDevice;

            lock (_lock)
            {
                _usbManager.SendProtocol((int)protocol);
                return GetMessageStatus();
            }
        }

        public MessageStatus SendMessage(UsbProtocol protocol, short[] param)
        {
            if (!_isConnected)
                return MessageStatus.NoDevice;

            lock (_lock)
            {
                _usbManager.SendProtocol((int)protocol, param);
                return GetMessageStatus();
            }
        }

        public MessageStatus SendMessageWithReply(UsbProtocol protocol, short[] reply)
        {
            if (!_isConnected)
                return MessageStatus.NoDevice;

            lock (_lock)
            {
                _usbManager.SendProtocol((int)protocol);
                // Holding the lock across the send and the reply read stops another thread's
                // request from picking up this reply.
                return GetReply(reply);
            }
        }

        public MessageStatus SendMessageWithReply(UsbProtocol protocol, short[] param, short[] reply)
        {
            if (!_isConnected)
                return MessageStatus.NoDevice;

            lock (_lock)
            {
                _usbManager.SendProtocol((int)protocol, param);
                return GetReply(reply);
            }
        }

        private MessageStatus GetReply(short[] reply)
        {
            if (!_isConnected)
                return MessageStatus.NoDevice;

            lock (_lock)
            {
                var status = GetMessageStatus();

                if (status != MessageStatus.Success)
                    return status;

                // After a successful status, a failed read of the reply words becomes
                // UnknownError.
                if (_usbManager.GetReply(reply) == false)
                    status = MessageStatus.UnknownError;

                return status;
            }
        }

        public UsbDeviceInfo? GetCurrentDeviceInfo()
        {
            return _usbManager.CurrentDevice;
        }

        public List<DeviceFlashRange>? GetFlashRanges()
        {
            if (!_isConnected)
                return null;
            
            // Returns null when disconnected, otherwise the manager's list of flash ranges.
            return _usbManager.GetRanges();
        }

        public void StartFirmwareUpdate(string filePath, Action<IProgramUpdateInfo> progressUpdate)
        {
            if (!_isConnected)
                return;
            
            _usbManager.StartFirmwareUpdate(filePath, progressUpdate);
        }

        public void StartFlashWrite(DeviceFlashRange range, byte[] data)
        {
            if (!_isConnected)
                return;
            
            // The flash write starts with no progress callback, and both start methods return
            // silently when disconnected.
            _usbManager.StartWriteFlash(range, data, null);
        }
    }
}
