/*
 * Abstracts the device link: connecting, version reads, messages with or without parameters and
 * replies, device info, flash partitions, flash writes and firmware updates. The features in this
 * code check each message against MessageStatus.Success, and IRFeature treats a null partition
 * list as an error.
 */
using System.Collections.Generic;

using LAIR.Core.Services.Usb;

using USB.Core;
using USB.Core.Devices;

namespace LAIR.Core.Services;

public interface ICommunicationService
{
    public bool ConnectToDevice(int index);
    public void DisconnectFromDevice();
    public bool IsConnected();
    public int GetFirmwareVersion();

    public MessageStatus SendMessage(UsbProtocol protocol);
    public MessageStatus SendMessage(UsbProtocol protocol, short[] param);
    /// <summary>
    /// The caller allocates the reply array at the length the message expects, for example one word
    /// for a boolean setting and eight for an EQ band.
    /// </summary>
    public MessageStatus SendMessageWithReply(UsbProtocol protocol, short[] reply);
    public MessageStatus SendMessageWithReply(UsbProtocol protocol, short[] param, short[] reply);

    public UsbDeviceInfo GetCurrentDeviceInfo();

    public List<DeviceFlashRange> GetFlashRanges();
    public void StartFlashWrite(DeviceFlashRange range, byte[] data);
    public void StartFirmwareUpdate(string filePath, System.Action<IProgramUpdateInfo> progressUpdate);
}
