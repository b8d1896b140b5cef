/*
 * Reads and writes a single on/off device setting through the communication service. The getter
 * asks for a one-word reply and treats any nonzero value as on, while the setter sends 1 or 0.
 * Failures are reported as warnings, and a failed read returns false, so it looks the same as off.
 */
using LAIR.Core.Services;
using LAIR.Core.Services.Usb;
using LAIR.Helpers;

namespace LAIR.Core.Device;

public class BoostIndependenceFeature(ICommunicationService usb) : ILairFeature
{
    protected ICommunicationService _usb = usb;

    public bool GetBoostIndependence()
    {
        short[] reply = new short[1];
        var status = _usb.SendMessageWithReply(UsbProtocol.USB_GETBOOSTINDEPENDENCE, reply);

        if (status != MessageStatus.Success)
        {
            ErrorManager.Report("Failed to get boost independence setting from device.", ErrorSeverity.Warning);
            return false;
        }

        return reply[0] != 0;
    }

    public void SetBoostIndependence(bool isEnabled)
    {
        short[] param = [(short)(isEnabled ? 1 : 0)];

        var status = _usb.SendMessage(UsbProtocol.USB_SETBOOSTINDEPENDENCE, param);

        if (status != MessageStatus.Success)
        {
            ErrorManager.Report("Failed to set boost independence setting on device.", ErrorSeverity.Warning);
        }
    }
}
