/*
 * Queries the device for its foundry type and keeps the result in FoundryType. The property stays
 * UNKNOWN until a successful read returns a recognised value. LairFactory runs the query before
 * registering the feature, and LairDevice.GetIrfType reads the property.
 */
using LAIR.Core.Services;
using LAIR.Core.Services.Usb;
using LAIR.Helpers;

namespace LAIR.Core.Device;

public class IronHeartFoundryFeature(ICommunicationService usb) : ILairFeature
{
    protected ICommunicationService _usb = usb;

    public IronHeartFoundryType FoundryType { get; protected set; } = IronHeartFoundryType.UNKNOWN;

    public void GetIronHeartType()
    {
        short[] reply = new short[1];
        var status = _usb.SendMessageWithReply(UsbProtocol.USB_GETIRFTYPE, reply);

        if (status != MessageStatus.Success)
        {
            ErrorManager.Report("Failed to get IronHeart Foundry type.", ErrorSeverity.Warning);
            return;
        }

        // Each known reply value maps to its enum member; an unrecognised value is reported and
        // leaves the previous FoundryType in place.
        switch (reply[0])
        {
            case (short)IronHeartFoundryType.IRF60:
                FoundryType = IronHeartFoundryType.IRF60;
                break;
            case (short)IronHeartFoundryType.IRF120:
                FoundryType = IronHeartFoundryType.IRF120;
                break;
            case (short)IronHeartFoundryType.IRF120H:
                FoundryType = IronHeartFoundryType.IRF120H;
                break;
            default:
                ErrorManager.Report($"Unknown IronHeart Foundry type received: {reply[0]}", ErrorSeverity.Warning);
                break;
        }
    }
}
