/*
 * Process-wide singleton that tracks which supported devices are plugged in and which one is
 * connected. The ConnectionService started in the constructor pushes device lists into
 * AvailableDevicesChanged. That method rebuilds AvailableDevices and drops the current device once
 * its product ID disappears. ConnectToDeviceAtIndex and ConnectDemoDevice set CurrentDevice and
 * IsConnected, and listeners follow the changes through the events.
 */
using LAIR.Core.Device;
using LAIR.Core.Services;
using LAIR.Helpers;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using USB.Core;

namespace LAIR.Core
{
    public class AvailableDeviceInfo
    {
		public string Manufacturer { get; set; } = "";
		public string Product { get; set; } = "";
		public ushort ProductID { get; set; } = 0;
    }
	
    public class LairManager
    {
		private static readonly Lazy<LairManager> _instance = new(() => new LairManager());
		public static LairManager Instance => _instance.Value;

		public ILairDevice? CurrentDevice;
		
		protected ConnectionService _connectionService;

		public event Action? OnAvailableDevicesChanged;
		public event Action<bool>? OnConnectionChange;
		public event Action? OnOldFirmwareConnected;
		public event Action? OnFactoryReset;

		public bool IsConnected { get; private set; }
		public bool IsOldFirmwareConnected { get; private set; }

		public ObservableCollection<AvailableDeviceInfo> AvailableDevices { get; } = [];

		protected LairManager()
		{
			Log.Information("[LM] Loading");
			
			_connectionService = new ConnectionService();
			_connectionService.OnDevicesChanged += AvailableDevicesChanged;
			_connectionService.StartConnectionService();
		}

		/// <summary>
		/// Each entry is [manufacturer, product, product ID as a decimal string]; a null list, sent
		/// when no valid device is present or on a forced disconnect, just empties
		/// AvailableDevices.
		/// </summary>
		public void AvailableDevicesChanged(List<string[]>? devices)
		{
			AvailableDevices.Clear();
			devices?.ForEach(device => 
			{
				AvailableDeviceInfo deviceInfo = new()
				{
					Manufacturer = device[0],
					Product = device[1],
					ProductID = ushort.Parse(device[2])
				};

				if (deviceInfo.Manufacturer != null || deviceInfo.Product != null)
				{
					AvailableDevices.Add(deviceInfo);
				}
			});

			// This runs before the event so subscribers already see CurrentDevice cleared if that
			// device was unplugged.
			CheckCurrentDeviceIsStillConnected();
			OnAvailableDevicesChanged?.Invoke();
		}

		private void CheckCurrentDeviceIsStillConnected()
		{
			if (CurrentDevice == null)
				return;
				
			foreach (var availableDevice in AvailableDevices)
			{
				// Matching is by product ID only, so any plugged-in unit of the same type keeps
				// the current device counted as present.
				if (availableDevice.ProductID == (ushort)CurrentDevice.GetDeviceType())
				{
					return;
				}
			}
			
			DeviceDisconnected();
		}

		public void ConnectToDeviceAtIndex(int index)
		{
			IsOldFirmwareConnected = false;
			
			if (index >= AvailableDevices.Count || index < 0)
			{
				return;
			}

			CurrentDevice = _connectionService.ConnectToDevice(AvailableDevices[index].ProductID);

			if (CurrentDevice == null)
			{
				ErrorManager.Report($"[LM] Failed to connect to device at index {index}", ErrorSeverity.Normal);
				return;
			}

			IsConnected = true;

			// Firmware at version 0.0 or below, or under the minimum for its type, leaves
			// IsConnected true but raises OnOldFirmwareConnected instead of OnConnectionChange.
			if (CurrentDevice.GetVersion() <= new Version(0,0))
			{
				IsOldFirmwareConnected = true;
				OnOldFirmwareConnected?.Invoke();
				return;
			}

			if (!LairDeviceMinVersions.CheckDeviceIsMinVersion(CurrentDevice))
			{
				IsOldFirmwareConnected = true;
				OnOldFirmwareConnected?.Invoke();
				return;
			}
			
			OnConnectionChange?.Invoke(IsConnected);
		}

		public void ConnectDemoDevice()
		{
			Log.Information("[LM] Creating Demo Device");
			DemoCommunicationService demo = new();
			demo.ConnectToDevice(0);
			CurrentDevice = LairFactory.CreateDevice(demo);
			IsConnected = true;
			OnConnectionChange?.Invoke(IsConnected);
		}

		protected void DeviceDisconnected()
		{
			Log.Information("[LM] Device disconnected");
			CurrentDevice = null;
			IsConnected = false;
			IsOldFirmwareConnected = false;
			_connectionService.ClearDeviceIds();
			OnConnectionChange?.Invoke(IsConnected);
		}
		
		public void TryDeviceDisconnect()
		{
			if (CurrentDevice == null)
				return;

			CurrentDevice?.Disconnect();

			// This raises a null device list, which reaches AvailableDevicesChanged, empties the
			// list and calls DeviceDisconnected; the null check below then prevents a second call.
			_connectionService.ForceDisconnectDevice();
			
			AvailableDevices.Clear();
			if (CurrentDevice != null) DeviceDisconnected();
		}

		public void DeviceSettingsReset()
		{
			OnFactoryReset?.Invoke();
		}
    }
}
