/*
 * Results of a device message; callers treat anything but Success as failure.
 */
namespace LAIR.Core.Services;

public enum MessageStatus
{
    Success = 0,
    InvalidProtocol,
    InvalidReply,
    UnknownError = 0xFFFF,
    NoDevice = -1
}
