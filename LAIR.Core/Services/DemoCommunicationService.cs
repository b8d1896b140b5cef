/*
 * Acts as a device that exists only in memory: each set command stores its values under the key of
 * the get command that reads them back, and each get returns what was stored, or zeros. All
 * SendMessage overloads lead into SendMessageWithReply, which asks Answer for the reply and copies
 * it into the caller's buffer only when the lengths match. Connecting only flips a flag, flash
 * writes are dropped, and a firmware update only reports progress.
 */
using System;
using System.Collections.Generic;
using System.IO;

using LAIR.Core.Device;
using LAIR.Core.Services.Usb;

using USB.Core;
using USB.Core.Devices;

namespace LAIR.Core.Services;

/// <summary>
/// The demo device's communication, kept in memory: the settings sent are kept, and every reply is computed from them.
/// </summary>
public class DemoCommunicationService : ICommunicationService
{
    /// <summary>
    /// Returned both by GetFirmwareVersion and as the one-element reply to USB_GETVERSION, so the
    /// two always agree on 256.
    /// </summary>
    private const int FirmwareVersion = 1 << 8;
    private const int FlashRangeSize = 0x8000;

    private readonly Dictionary<string, short[]> _state = [];
    private readonly List<DeviceFlashRange> _ranges = [];
    private bool _isConnected;

    public DemoCommunicationService()
    {
        string[] descriptions = ["Firmware", "IR 1", "IR 2"];
        for (int i = 0; i < descriptions.Length; i++)
        {
            // The ranges lie end to end, each 0x8000 long: Firmware 0 to 0x8000, IR 1 0x8000 to
            // 0x10000, IR 2 0x10000 to 0x18000, so one range's RangeEnd is the next one's
            // RangeStart.
            _ranges.Add(new DeviceFlashRange { Description = descriptions[i], RangeStart = i * FlashRangeSize, RangeEnd = (i + 1) * FlashRangeSize });
        }
    }

    /// <summary>
    /// Any index connects and nothing is opened.
    /// </summary>
    public bool ConnectToDevice(int index) => _isConnected = true;
    public void DisconnectFromDevice() => _isConnected = false;
    public bool IsConnected() => _isConnected;
    public int GetFirmwareVersion() => FirmwareVersion;

    public MessageStatus SendMessage(UsbProtocol protocol) => SendMessageWithReply(protocol, [], []);
    public MessageStatus SendMessage(UsbProtocol protocol, short[] param) => SendMessageWithReply(protocol, param, []);
    public MessageStatus SendMessageWithReply(UsbProtocol protocol, short[] reply) => SendMessageWithReply(protocol, [], reply);

    /// <summary>
    /// The length of the reply buffer is the answer length the caller expects. An unknown protocol
    /// gives InvalidProtocol. A stored answer of another length gives InvalidReply, and so does a
    /// set command sent with a non-empty buffer, although that set has already changed the state.
    /// </summary>
    public MessageStatus SendMessageWithReply(UsbProtocol protocol, short[] param, short[] reply)
    {
        short[]? answer = Answer(protocol, param, reply.Length);
        if (answer == null) return MessageStatus.InvalidProtocol;
        if (answer.Length != reply.Length) return MessageStatus.InvalidReply;

        answer.CopyTo(reply, 0);
        return MessageStatus.Success;
    }

    private short[]? Answer(UsbProtocol protocol, short[] param, int replyLength)
    {
        switch (protocol)
        {
            case UsbProtocol.USB_GETVERSION:
                return [FirmwareVersion];
            case UsbProtocol.USB_GETEQINFO:
            case UsbProtocol.USB_GETEQBAND:
            case UsbProtocol.USB_GETIRINFO:
            case UsbProtocol.USB_GETBOOSTINDEPENDENCE:
            case UsbProtocol.USB_GETPOSTEQ:
                // A get must pass exactly the leading parameters that its set used, or the keys
                // differ. With nothing stored, the answer is zeros of the requested length, so a
                // first read succeeds.
                return _state.GetValueOrDefault(Key(protocol, param), new short[replyLength]);
            case UsbProtocol.USB_SETEQINFO:
                // The first parameter picks the entry and the rest is the stored data; param[1..]
                // makes a new array.
                _state[Key(UsbProtocol.USB_GETEQINFO, param[..1])] = param[1..];
                return [];
            case UsbProtocol.USB_SETEQBAND:
                // Here the first two parameters pick the entry, so SETEQBAND [1, 7, ...] fills the
                // key that GETEQBAND [1, 7] reads, "USB_GETEQBAND:1,7".
                _state[Key(UsbProtocol.USB_GETEQBAND, param[..2])] = param[2..];
                return [];
            case UsbProtocol.USB_SETIRINFO:
                _state[Key(UsbProtocol.USB_GETIRINFO, param[..1])] = param[1..];
                return [];
            case UsbProtocol.USB_SETIRGAIN:
                string irKey = Key(UsbProtocol.USB_GETIRINFO, param[..1]);
                // The gain is the last short of the IR descriptor. A stored descriptor is changed
                // in place, and a slot that was never set gets a zeroed descriptor of
                // IrDescriptor.GetSize() shorts with only the gain filled.
                short[] ir = _state.GetValueOrDefault(irKey, new short[IrDescriptor.GetSize()]);
                ir[^1] = param[1];
                // Needed when the slot was never set, because ir is then a new array that is not
                // yet in the dictionary.
                _state[irKey] = ir;
                return [];
            case UsbProtocol.USB_SETBOOSTINDEPENDENCE:
                // Boost independence and post EQ have no selector, so their key has an empty
                // parameter list.
                _state[Key(UsbProtocol.USB_GETBOOSTINDEPENDENCE, [])] = param;
                return [];
            case UsbProtocol.USB_SETPOSTEQ:
                _state[Key(UsbProtocol.USB_GETPOSTEQ, [])] = param;
                return [];
            case UsbProtocol.USB_RESETSETTINGS:
                // After this, every get reads zeros again.
                _state.Clear();
                return [];
            // Neither restart nor save touches the state, so stored values outlive a restart
            // whether or not they were saved.
            case UsbProtocol.USB_RESTART:
            case UsbProtocol.USB_SAVESETTINGS:
                return [];
            default:
                // The demo device has no AK codec and is no IronHeart Foundry
                return null;
        }
    }

    /// <summary>
    /// The key is the enum name, a colon and the comma-joined parameters; an empty array gives a
    /// key that ends in the colon.
    /// </summary>
    private static string Key(UsbProtocol protocol, short[] param) => $"{protocol}:{string.Join(",", param)}";

    /// <summary>
    /// Reports the vendor ID used by real devices and the TEST device type as the product ID.
    /// </summary>
    public UsbDeviceInfo GetCurrentDeviceInfo() => new() { VID = Common.USB_VENDOR_ID, PID = (int)LairDeviceType.TEST, Name = "Demo" };

    /// <summary>
    /// Each call returns the same list instance.
    /// </summary>
    public List<DeviceFlashRange> GetFlashRanges() => _ranges;

    // The demo device keeps no flash contents: nothing reads them back
    public void StartFlashWrite(DeviceFlashRange range, byte[] data) { }

    /// <summary>
    /// Runs synchronously and reads the whole file first, so a missing file throws before any
    /// progress is reported. Progress comes every 256 bytes, with the address at half the byte
    /// count, and then a final 100. One info object is reused for every call. For 5000 bytes the
    /// calls come at 0, 256, ..., 4864 and then 5000: 21 calls. An empty file gives only the final
    /// call, and it divides nothing by zero because the loop body never runs.
    /// </summary>
    public void StartFirmwareUpdate(string filePath, Action<IProgramUpdateInfo> progressUpdate)
    {
        byte[] data = File.ReadAllBytes(filePath);
        ProgramUpdateInfo info = new();
        for (int written = 0; written < data.Length; written = Math.Min(data.Length, written + 256))
        {
            info.CurrentAddress = written >> 1;
            info.BytesProgrammed = written;
            info.ProgressAmount = 100f * written / data.Length;
            progressUpdate(info);
        }
        info.BytesProgrammed = data.Length;
        info.ProgressAmount = 100;
        progressUpdate(info);
    }
}
