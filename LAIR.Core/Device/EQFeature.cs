/*
 * Reads and writes per-position EQ state and individual EQ bands on the device, bounded by the
 * position and band counts fixed at construction. Position-level state is two flags in a two-word
 * reply. Band data travels as the eight-word layout that EqBand converts to and from. Each call is
 * one message, and a failure is reported as a warning, returning null from the getters.
 */
using System.Collections.Generic;

using LAIR.Core.EQ;
using LAIR.Core.Services;
using LAIR.Core.Services.Usb;
using LAIR.Helpers;

namespace LAIR.Core.Device;

public class EQFeature(ICommunicationService usb, int numberOfBands, int numberOfPositions) : ILairFeature
{
    protected ICommunicationService _usb = usb;

    protected int _numberOfBands = numberOfBands;
    protected int _numberOfPositions = numberOfPositions;

    public EqInfo GetEqInfo(int position)
    {
        // Only the upper bound is checked: a position at or past the count returns null with no
        // device traffic.
        if (position >= _numberOfPositions) return null;

        short[] param = [(short)position];
        short[] reply = new short[2];

        var status = _usb.SendMessageWithReply(UsbProtocol.USB_GETEQINFO, param, reply);

        if (status != MessageStatus.Success)
        {
            ErrorManager.Report($"Failed to get EQ info for position {position}.", ErrorSeverity.Warning);
            return null;
        }

        // Reply word 0 is the enabled flag and word 1 the linked flag; Bands is left empty here.
        EqInfo info = new()
        {
            IsEnabled = reply[0] != 0,
            IsLinked = reply[1] != 0,
        };

        return info;
    }

    public void SetEqInfo(int position, EqInfo info)
    {
        if (position >= _numberOfPositions) return;

        short[] param = [(short)position, (short)(info.IsEnabled ? 1 : 0), (short)(info.IsLinked ? 1 : 0)];

        var status = _usb.SendMessage(UsbProtocol.USB_SETEQINFO, param);

        if (status != MessageStatus.Success)
        {
            ErrorManager.Report($"Failed to set EQ info for position {position}.", ErrorSeverity.Warning);
        }
    }

    public EqBand GetEqBand(int position, int bandNum)
    {
        if (position >= _numberOfPositions || bandNum >= _numberOfBands) return null;

        short[] param = [(short)position, (short)bandNum];
        // Eight words is the only length EqBand.ParseFromData accepts; any other size makes it
        // return null.
        short[] reply = new short[8];

        var status = _usb.SendMessageWithReply(UsbProtocol.USB_GETEQBAND, param, reply);

        if (status != MessageStatus.Success)
        {
            ErrorManager.Report($"Failed to get EQ band for position {position}, band {bandNum}.", ErrorSeverity.Warning);
            return null;
        }

        return EqBand.ParseFromData(reply);
    }

    public void SetEqBand(int position, int bandNum, EqBand eqBand)
    {
        if (position >= _numberOfPositions || bandNum >= _numberOfBands) return;

        // The message is the position, the band index, then the eight band words, ten shorts in
        // all; position 1, band 3 starts [1, 3, enabled, type, ...].
        var param = new List<short> { (short)position, (short)bandNum };
        var bandData = EqBand.ParseToData(eqBand);
        param.AddRange(bandData);

        var status = _usb.SendMessage(UsbProtocol.USB_SETEQBAND, param.ToArray());

        if (status != MessageStatus.Success)
        {
            ErrorManager.Report($"Failed to set EQ band for position {position}, band {bandNum}.", ErrorSeverity.Warning);
        }
    }

    public int GetNumberOfPositions() => _numberOfPositions;
    public int GetNumberOfBands() => _numberOfBands;
}
