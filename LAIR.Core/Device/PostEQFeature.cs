/*
 * Reads and writes the post-EQ on/off switch as a one-word message, where nonzero means on. A
 * failed read is reported as a warning and returns false, the same as disabled, while a failed
 * write is only reported.
 */
using LAIR.Core.Services;
using LAIR.Core.Services.Usb;
using LAIR.Helpers;

namespace LAIR.Core.Device;

public class PostEQFeature(ICommunicationService usb) : ILairFeature
{
    protected ICommunicationService _usb = usb;

    public bool GetPostEQ()
    {
        short[] reply = new short[1];
        var status = _usb.SendMessageWithReply(UsbProtocol.USB_GETPOSTEQ, reply);

        if (status != MessageStatus.Success)
        {
            ErrorManager.Report("Failed to get post EQ setting from device.", ErrorSeverity.Warning);
            return false;
        }

        return reply[0] != 0;
    }

    public void SetPostEQ(bool isEnabled)
    {
        short[] param = [(short)(isEnabled ? 1 : 0)];

        var status = _usb.SendMessage(UsbProtocol.USB_SETPOSTEQ, param);

        if (status != MessageStatus.Success)
        {
            ErrorManager.Report("Failed to set postEQ setting on device.", ErrorSeverity.Warning);
        }
    }
}
