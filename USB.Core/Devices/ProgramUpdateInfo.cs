/*
 * Settable progress record implementing IProgramUpdateInfo: address, bytes programmed, progress
 * amount.
 */
namespace USB.Core.Devices;

public class ProgramUpdateInfo : IProgramUpdateInfo
{
    public int CurrentAddress { get; set; }
    public int BytesProgrammed { get; set; }
    public float ProgressAmount { get; set; }
}
