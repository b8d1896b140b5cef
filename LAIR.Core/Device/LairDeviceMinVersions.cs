/*
 * Holds per-type firmware version thresholds and two checks that compare a device's type and
 * version against them. Both checks look the type up in a table, compare using Version ordering,
 * and return false for a null device.
 */
using System;
using System.Collections.Generic;

namespace LAIR.Core.Device;

public static class LairDeviceMinVersions
{
    public static readonly Dictionary<LairDeviceType, Version> Versions = new()
    {
        { LairDeviceType.LFR, new Version(0, 8) },
        { LairDeviceType.LTQ, new Version(1, 4) },
        { LairDeviceType.IMM, new Version(1, 4) },
        { LairDeviceType.DBEAST, new Version(0, 1) },
        { LairDeviceType.DBEASTPRE, new Version(0, 4) },
        { LairDeviceType.SUPERGRACE, new Version(0, 8) },
        { LairDeviceType.AOR, new Version(0, 0) },
        { LairDeviceType.IRF, new Version(0, 3) }
    };

    public static readonly Dictionary<LairDeviceType, Version> ManualRebootVersions = new()
    {
        { LairDeviceType.LFR, new Version(0, 8) },
        { LairDeviceType.LTQ, new Version(0, 3) },
        { LairDeviceType.IMM, new Version(0, 3) },
        { LairDeviceType.DBEAST, new Version(0, 1) },
        { LairDeviceType.DBEASTPRE, new Version(0, 1) },
        { LairDeviceType.SUPERGRACE, new Version(0, 1) },
        { LairDeviceType.IRF, new Version(0, 1) },
        { LairDeviceType.TEST, new Version(0, 1) }
    };

    /// <summary>
    /// True only when the type is listed and the version is at or above its entry. For example, LTQ
    /// at 1.3 fails and at 1.4 passes, while TEST, UNKNOWN and ALL always fail.
    /// </summary>
    public static bool CheckDeviceIsMinVersion(ILairDevice lairDevice)
    {
        if (lairDevice == null) return false;

        if (Versions.TryGetValue(lairDevice.GetDeviceType(), out Version version))
        {
            if (lairDevice.GetVersion() >= version)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// False only when the type is listed and the version is below its entry. For example, LTQ at
    /// 0.2 gives false and at 0.3 gives true, while the unlisted AOR always gives true.
    /// </summary>
    public static bool CheckDeviceNeedsManualReboot(ILairDevice lairDevice)
    {
        if (lairDevice == null) return false;

        if (ManualRebootVersions.TryGetValue(lairDevice.GetDeviceType(), out Version version))
        {
            if (lairDevice.GetVersion() < version)
            {
                return false;
            }
        }

        return true;
    }
}
