/*
 * Checks LairDeviceMinVersions, using a device that only reports its type and version, and checks
 * LairDevice's mapping between device types, firmware file names and device strings.
 */
using LAIR.Core.Device;
using Xunit;

namespace LAIR.Tests.Core;

public class VersionRuleTests
{
    /// <summary>
    /// Every member other than the type and the version is an empty body or a fixed value, so only
    /// those two can influence the rules under test.
    /// </summary>
    private class VersionedDevice(LairDeviceType type, Version version) : ILairDevice
    {
        public LairDeviceType GetDeviceType() => type;
        public Version GetVersion() => version;
        public void SaveSettings() { }
        public void AddFeature(ILairFeature feature) { }
        public bool HasFeature<T>() where T : ILairFeature => false;
        public T GetFeature<T>() where T : ILairFeature => default!;
        public bool IsCodecAKM() => false;
        public IronHeartFoundryType GetIrfType() => IronHeartFoundryType.UNKNOWN;
        public void StartFirmwareUpdate(string filePath, Action<LAIR.Core.LairUpdateProgressInfo> progressUpdate) { }
        public void StopFirmwareUpdate() { }
        public void SendRestart() { }
        public void Disconnect() { }
        public void ResetSettings() { }
    }

    [Theory]
    [InlineData(LairDeviceType.LTQ, "1.4", true, true)]
    [InlineData(LairDeviceType.LTQ, "1.3", false, true)]
    [InlineData(LairDeviceType.LTQ, "0.2", false, false)]
    [InlineData(LairDeviceType.TEST, "9.0", false, true)]
    [InlineData(LairDeviceType.AOR, "0.0", true, true)]
    public void MinimumAndManualRebootVersions(LairDeviceType type, string version, bool isMinVersion, bool needsManualReboot)
    {
        var device = new VersionedDevice(type, new Version(version));

        Assert.Equal(isMinVersion, LairDeviceMinVersions.CheckDeviceIsMinVersion(device));
        Assert.Equal(needsManualReboot, LairDeviceMinVersions.CheckDeviceNeedsManualReboot(device));
        // A null device never meets the minimum.
        Assert.False(LairDeviceMinVersions.CheckDeviceIsMinVersion(null!));
    }

    [Fact]
    public void DeviceTypeFromFileNameAndDeviceString()
    {
        Assert.Equal(LairDeviceType.LTQ, LairDevice.GetDeviceTypeFromFileString("LTQ-1.6.bin"));
        Assert.Equal(LairDeviceType.DBEASTPRE, LairDevice.GetDeviceTypeFromFileString("DBEASTPRE-0.5.bin"));
        // A file name without a known prefix gives null.
        Assert.Null(LairDevice.GetDeviceTypeFromFileString("other.bin"));

        Assert.Equal("FENTARO-LTQ", LairDevice.GetDeviceString(LairDeviceType.LTQ));
        Assert.Equal("DB-EAST-PRE", LairDevice.GetDeviceString(LairDeviceType.DBEASTPRE));
        // TEST has no device string, so it gives an empty one.
        Assert.Equal("", LairDevice.GetDeviceString(LairDeviceType.TEST));
    }
}
