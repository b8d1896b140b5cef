/*
 * Device types, matched against the connected device's product ID by LairDevice and LairFactory.
 */
namespace LAIR.Core.Device;

public enum LairDeviceType
{
    LFR = 20832,
    LTQ = 20833,
    IMM = 20834,
    DBEAST = 20835,
    DBEASTPRE = 20836,
    SUPERGRACE = 20838,
    AOR = 20839,
    IRF = 20840,
    TEST = 1,
    UNKNOWN = 0,
    ALL = 65535
}
