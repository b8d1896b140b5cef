/*
 * Public copy of a native flash range that stays usable after the native object is released.
 */
using USB.Core.Dream;

namespace USB.Core.Devices;

public class DeviceFlashRange
{
    public string RangeType { get; set; } = "";
    public int RangeStart;
    public int RangeEnd;
    public string Description { get; set; } = "";

    internal DeviceFlashRange(RangeInfo rangeInfo)
    {
        // Casting uint to int makes values at or above 0x80000000 negative, e.g. 0x80000000
        // becomes -2147483648.
        RangeStart = (int)rangeInfo.RangeStart;
        RangeEnd = (int)rangeInfo.RangeEnd;
        RangeType = rangeInfo.Type.ToString();
        Description = rangeInfo.Description;
    }

    public DeviceFlashRange()
    {

    }
}
