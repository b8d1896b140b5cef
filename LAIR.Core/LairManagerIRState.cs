/*
 * IR states: none, device IRs missing, unknown IRs, updated, or error.
 */
namespace LAIR.Core;

public enum LairManagerIRState
{
    None,
    DeviceIRsMissing,
    UnknownIRs,
    UpdatedIR,
    Error
}
