/*
 * Keeps a cached DeviceIR list with one entry per IR slot and mirrors it to the device.
 * Construction builds entries for positions 0 to n−1, then reads each slot's descriptor and
 * assigns flash partitions. Building the feature therefore talks to the device immediately and can
 * throw when partitions are missing or miscounted. Setters update the cache before sending.
 * Writing a descriptor or raw IR data needs the slot's flash range to be set, while gain writes do
 * not.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using LAIR.Core.IR;
using LAIR.Core.Services;
using LAIR.Core.Services.Usb;
using LAIR.Helpers;

using USB.Core.Devices;

namespace LAIR.Core.Device;

public class IRFeature : ILairFeature
{
    public List<DeviceIR> DeviceIRs { get => _deviceIRs; }

    protected ICommunicationService _usb;
    protected List<DeviceIR> _deviceIRs = [];

    /// <summary>
    /// The upper bound used by each position check below, taken from the constructor argument.
    /// </summary>
    public int IrCount = -1;

    public IRFeature(ICommunicationService usb, int numOfIrs)
    {
        _usb = usb;
        IrCount = numOfIrs;
        SetupAllIRs(numOfIrs);
    }

    public void SetupAllIRs(int numIr)
    {
        // Clearing first lets this run again to rebuild the list for a new count.
        _deviceIRs.Clear();

        for (int i = 0; i < numIr; i++)
        {
            _deviceIRs.Add(new DeviceIR { Position = i });
        }

        // Descriptors are read before flash ranges, and the range step throws if the partition
        // count does not match.
        GetAllIRs();
        GetFlashRanges();
    }

    public void GetAllIRs()
    {
        foreach (DeviceIR deviceIR in _deviceIRs)
        {
            deviceIR.Ir = GetIrInfoAtPosition(deviceIR.Position);
        }
    }

    public void GetFlashRanges()
    {
        var ranges = _usb.GetFlashRanges() ?? throw new Exception("Missing correct flash partitions");

        // The extra one is for the firmware
        if (ranges.Count != _deviceIRs.Count + 1)
        {
            throw new Exception($"Incorrect number of flash partitions. R:{ranges.Count} != D:{_deviceIRs.Count + 1}");
        }

        // Partition 0 is skipped, so IR i gets ranges[i + 1]; with two IRs, three ranges are
        // required and IR 1 gets ranges[2].
        for (int i = 0; i < _deviceIRs.Count; i++)
        {
            _deviceIRs[i].FlashRange = ranges[i + 1];
        }
    }

    public IrDescriptor GetIrInfoAtPosition(int irPosition)
    {
        if (irPosition >= IrCount) return null;

        short[] param = [(short)irPosition];
        short[] reply = new short[IrDescriptor.GetSize()];

        var status = _usb.SendMessageWithReply(UsbProtocol.USB_GETIRINFO, param, reply);

        if (status != MessageStatus.Success)
        {
            ErrorManager.Report($"Failed to get IR info at position {irPosition}", ErrorSeverity.Warning);
            return null;
        }

        IrDescriptor descriptor = new(reply);

        // A descriptor whose ID bytes sum to zero is treated as an empty slot and returned as
        // null.
        if (descriptor.id_bytes.Sum(x => x) == 0) return null;

        return descriptor;
    }

    public void SetIrInfoAtPosition(int irPosition, IrDescriptor ir)
    {
        if (irPosition >= IrCount) return;
        if (_deviceIRs[irPosition].FlashRange == null) return;

        // The cached descriptor is replaced before sending, so GetGainAtPosition reflects the new
        // gain at once.
        _deviceIRs[irPosition].Ir = ir;

        // Layout: the position word, then the descriptor words. The ID bytes are copied at byte
        // offset 2, just after the position word, and the gain fills the last word.
        short[] param = new short[1 + IrDescriptor.GetSize()];
        param[0] = (short)irPosition;

        Buffer.BlockCopy(ir.id_bytes, 0, param, 2, IrDescriptor.IdSize);
        param[^1] = ir.gain_short;

        _usb.SendMessage(UsbProtocol.USB_SETIRINFO, param);
    }

    public void SetIRDataAtPosition(int irPosition, byte[] ir)
    {
        if (irPosition >= IrCount) return;
        if (ir == null) return;

        DeviceFlashRange range = _deviceIRs[irPosition].FlashRange;
        if (range == null) return;

        // Hands the raw bytes to the service's flash write for this slot's partition.
        _usb.StartFlashWrite(range, ir);
    }

    public float GetGainAtPosition(int irPosition)
    {
        // NaN marks either an out-of-range position or an empty slot.
        if (irPosition >= IrCount) return float.NaN;

        var deviceIr = _deviceIRs[irPosition];
        if (deviceIr.Ir == null) return float.NaN;

        return IrDescriptor.GainShortToFloat(deviceIr.Ir.gain_short);
    }

    public void SetGainAtPosition(int irPosition, float gain)
    {
        if (irPosition >= IrCount) return;
        if (_deviceIRs[irPosition].Ir == null) return;

        // The gain is converted to a short and stored in the cache, then the position and that
        // same short are sent, so the device and the cache hold the same value.
        _deviceIRs[irPosition].Ir.gain_short = IrDescriptor.GainFloatToShort(gain);

        short[] param =
        [
            (short)irPosition,
            _deviceIRs[irPosition].Ir.gain_short
        ];

        _usb.SendMessage(UsbProtocol.USB_SETIRGAIN, param);
    }
}
