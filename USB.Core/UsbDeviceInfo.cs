/*
 * Plain device description. GetVid and GetPid format as uppercase hex with 0x, e.g. 1155 gives
 * 0x483.
 */
namespace USB.Core;

public class UsbDeviceInfo
{
    public int VID { get; set; }
    public int PID { get; set; }
    public string GetVid => "0x" + VID.ToString("X");
    public string GetPid => "0x" + PID.ToString("X");
    public string Name { get; set; } = "";
    public string SerialNumber { get; set; } = "";
}
