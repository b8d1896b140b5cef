/*
 * Declares the USB device contract: message protocol codes, result statuses, and operations to
 * discover and connect devices, exchange short-array messages, write flash ranges and update
 * firmware. Replies and statuses are read through calls separate from sending.
 */
using System;
using System.Collections.Generic;
using USB.Core;
using USB.Core.Devices;

namespace LAIR.Core.Services.Usb;

/// <summary>
/// Each Get code is its setter's code plus one, e.g. VolumeValues 0x32 and VolumeValuesGet 0x33.
/// </summary>
public enum UsbProtocol {
	Hello = 1,
	CardSpecs = 2,
	ControlPage = 0x11,
	VolumeItems = 0x22,
	VolumeValues = 0x32,
	VolumeValuesGet = 0x33,
	PatchName = 0x42,
	PatchNameGet = 0x43,
	IrSend = 0x52,
	IrName = 0x62,
	IrNameGet = 0x63,
}

public enum UsbMessageStatus : int {
	NoDevice = -1,
	Success = 0,
	/// <summary>
	/// InvalidProtocol and InvalidReply implicitly take 1 and 2.
	/// </summary>
	InvalidProtocol,
	InvalidReply,
	UnknownError = 0xFFFF,
}

public interface IUsbService {
#pragma warning disable CS0067 // Event is never used
	event Action OnDeviceConnected;
	event Action OnDeviceDisconnected;
#pragma warning restore CS0067

	void RefreshDevices(bool forceRefresh = true);
	UsbDeviceInfo GetCurrentDeviceInfo();
	Dictionary<int, UsbDeviceInfo> GetAllAvailableDevices();
	List<DeviceFlashRange> GetFlashRanges();
	void ConnectToDevice(int index);
	int GetFirmwareVersion();
	void SendMessage(UsbProtocol protocol);
	void SendMessage(UsbProtocol protocol, short[] param);
	UsbMessageStatus GetMessageStatus();
	UsbMessageStatus GetReply(short[] reply);
	void StartFlashWrite(DeviceFlashRange range, byte[] data);
	void StartFirmwareUpdate(string filePath, Action<IProgramUpdateInfo> progressUpdate);
}
