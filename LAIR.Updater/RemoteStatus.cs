/*
 * Declares four named states, from not checked to error, for remote checks.
 */
namespace LAIR.Updater;

public enum RemoteStatus
{
    NotChecked,
    Checked,
    Updated,
    Error
}
