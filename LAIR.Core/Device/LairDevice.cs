/*
 * Represents one connected device. The constructor reads its product ID, firmware version and
 * codec kind through the communication service, and LairFactory attaches features afterwards.
 * Features sit in a list and are looked up by type. Firmware updates route the service's progress
 * reports through FirmwareUpdateCallback into the caller's handler. A restart sends the restart
 * message and then asks LairManager to drop the device.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using LAIR.Core.Services;
using LAIR.Core.Services.Usb;
using LAIR.Helpers;

using Serilog;

using USB.Core;
using USB.Core.Devices;

namespace LAIR.Core.Device;

public class LairDevice : ILairDevice
{
    protected DeviceFlashRange _firmwareFlashPartition;
    protected bool _isAkCodec;
    protected LairDeviceType _type;
    protected ICommunicationService _usb;

    /// <summary>
    /// The caller's handler for the current firmware update, replaced on each StartFirmwareUpdate
    /// call.
    /// </summary>
    private Action<LairUpdateProgressInfo> _progressUpdate;

    public bool IsCodecAKM() => _isAkCodec;

    /// <summary>
    /// The raw packed version word: the high byte is the major number and the low byte the minor.
    /// </summary>
    protected int _version = -1;
    protected Version _actualVersion = new(0, 0, 0);

    protected List<ILairFeature> _features = [];

    public LairDevice(ICommunicationService usb)
    {
        _usb = usb;
        UsbDeviceInfo device = _usb.GetCurrentDeviceInfo() ?? throw new Exception("Lair device is null when connecting!");

        // The product ID selects the type; an ID outside the enum still casts without error.
        _type = (LairDeviceType)device.PID;
        _version = _usb.GetFirmwareVersion();

        // A read of -1 is stored as 0, which yields version 0.0; LairFactory then returns the
        // device without features.
        if (_version == -1) _version = 0;

        CheckIfAkCodecVersion();

        // Example: a word of 0x0104 (260) gives major 1 and minor 4, so version 1.4.
        _actualVersion = new Version(_version >> 8, _version & 0xFF);
    }

    public void SaveSettings()
    {
        var status = _usb.SendMessage(UsbProtocol.USB_SAVESETTINGS);

        if (status != MessageStatus.Success)
        {
            ErrorManager.Report("Failed to save settings to device!", ErrorSeverity.Warning);
        }
    }

    private void CheckIfAkCodecVersion()
    {
        // Any non-success status, including no device, is taken to mean a non-AK codec.
        var status = _usb.SendMessage(UsbProtocol.USB_ISAK_CODEC);

        if (status == MessageStatus.Success)
        {
            _isAkCodec = true;
            Log.Debug("[LD] Is an AK device.");
        }
        else
            Log.Debug("[LD] Not an AK device.");
    }

    public void AddFeature(ILairFeature feature)
    {
        _features.Add(feature);
    }

    public bool HasFeature<T>() where T : ILairFeature
    {
        return _features.Any(f => f is T);
    }

    /// <summary>
    /// If several features share a type, the first one added is returned, or null when none match.
    /// </summary>
    public T GetFeature<T>() where T : ILairFeature
    {
        return _features.OfType<T>().FirstOrDefault();
    }

    public virtual LairDeviceType GetDeviceType() => _type;

    public virtual Version GetVersion() => _actualVersion;

    public virtual IronHeartFoundryType GetIrfType()
    {
        if (HasFeature<IronHeartFoundryFeature>())
        {
            return GetFeature<IronHeartFoundryFeature>().FoundryType;
        }
        return IronHeartFoundryType.UNKNOWN;
    }

    public virtual void StartFirmwareUpdate(string filePath, Action<LairUpdateProgressInfo> progressUpdate)
    {
        _progressUpdate = progressUpdate;

        _usb.StartFirmwareUpdate(filePath, FirmwareUpdateCallback);
    }

    /// <summary>
    /// Copies the address, progress amount and byte count into a LairUpdateProgressInfo; nothing is
    /// invoked if no handler was given.
    /// </summary>
    protected virtual void FirmwareUpdateCallback(IProgramUpdateInfo programUpdate)
    {
        LairUpdateProgressInfo pInfo = new()
        {
            CurrentAddress = programUpdate.CurrentAddress,
            ProgressAmount = programUpdate.ProgressAmount,
            BytesProgrammed = programUpdate.BytesProgrammed
        };

        _progressUpdate?.Invoke(pInfo);
    }

    public virtual void StopFirmwareUpdate()
    {
    }

    public virtual void SendRestart()
    {
        _usb.SendMessage(UsbProtocol.USB_RESTART);
        LairManager.Instance.TryDeviceDisconnect();
    }

    public virtual void Disconnect()
    {
    }

    public static LairDeviceType? GetDeviceTypeFromFileString(string fileName)
    {
        // The last enum value whose name occurs in the text wins, and these values come in
        // ascending order. A name containing DBEASTPRE therefore matches DBEASTPRE rather than
        // DBEAST. The match is case-sensitive, and the result is null when nothing matches.
        return Enum.GetValues<LairDeviceType>().Cast<LairDeviceType?>().LastOrDefault(type => fileName.Contains(type.ToString()));
    }

    public virtual void ResetSettings()
    {
        _usb.SendMessage(UsbProtocol.USB_RESETSETTINGS);
    }

    public static string GetDeviceString(LairDeviceType deviceType)
    {
        // Types with no case below, such as TEST, UNKNOWN or ALL, return this initial empty
        // string.
        string deviceStr = "";
        switch (deviceType)
        {
            case LairDeviceType.LFR:
                deviceStr = "LFR";
                break;
            case LairDeviceType.LTQ:
                deviceStr = "FENTARO-LTQ";
                break;
            case LairDeviceType.IMM:
                deviceStr = "FENTARO-IMM";
                break;
            case LairDeviceType.DBEAST:
                deviceStr = "DB-EAST";
                break;
            case LairDeviceType.DBEASTPRE:
                deviceStr = "DB-EAST-PRE";
                break;
            case LairDeviceType.SUPERGRACE:
                deviceStr = "SUPERGRACE";
                break;
            case LairDeviceType.AOR:
                deviceStr = "AOR";
                break;
            case LairDeviceType.IRF:
                deviceStr = "IRF";
                break;
        }

        return deviceStr;
    }
}
