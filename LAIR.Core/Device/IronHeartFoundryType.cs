/*
 * Foundry types as returned by the type query; UNKNOWN is the default.
 */
namespace LAIR.Core.Device;

public enum IronHeartFoundryType
{
    IRF60 = 0,
    IRF120 = 1,
    IRF120H = 2,
    UNKNOWN = -1
}
