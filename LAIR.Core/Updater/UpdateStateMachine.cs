/*
 * Stages of a firmware update, from setup through backup and reboot to the outcome.
 */
namespace LAIR.Core.Updater;

public enum UpdateState
{
    NotStarted,
    FirmwareSetup,
    BackingUp,
    UpdateStart,
    Updating,
    RestoringBackup,
    ResetToFactory,
    AutoReboot,
    ManualReboot,
    RebootComplete,
    UpdateComplete,
    UpdateFailed,
}
