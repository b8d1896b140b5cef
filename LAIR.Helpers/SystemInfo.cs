/*
 * Finds the current operating system as an OsType.
 */
namespace LAIR.Helpers;

public enum OsType
{
    Unknown,
    Windows,
    Mac,
    Linux
}

public static class SystemInfo
{
    /// <summary>
    /// Checks run in order, Windows first; any other platform gives Unknown.
    /// </summary>
    public static OsType Os =>
        OperatingSystem.IsWindows() ? OsType.Windows :
        OperatingSystem.IsMacOS() ? OsType.Mac :
        OperatingSystem.IsLinux() ? OsType.Linux : OsType.Unknown;

    /// <summary>
    /// These helpers recompute Os on each call.
    /// </summary>
    public static bool IsWindows() => Os == OsType.Windows;
    public static bool IsMac() => Os == OsType.Mac;
    public static bool IsLinux() => Os == OsType.Linux;
}
