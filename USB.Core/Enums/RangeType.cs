/*
 * Named integer codes for range kinds; the values are explicit and not contiguous, so casting a
 * raw integer can yield an unnamed value.
 */
namespace USB.Core.Enums
{
    public enum RangeType : int
    {
        _UXRPC_UNKNOWN = 0,
        _UXRPC_FIRMWARE = 1,
        _UXRPC_FIRMWARE_SECONDARY = 2,
        _UXRPC_STYLEDATA = 4,
        _UXRPC_DEMODATA = 6,
        _UXRPC_RHYTHMDATA = 8,
        _UXRPC_SOUNDBANK = 16,
        _UXRPC_SOUNDBANK_NAND2k = 17,
        _UXRPC_SOUNDBANK_NAND4k = 18,
        _UXRPC_SOUNDBANK_REGION = 24
    }
}
