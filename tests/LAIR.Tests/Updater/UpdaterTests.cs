/*
 * Runs the firmware, IR pack and software update managers against the local update server,
 * together with the IR file manager. Each test carries out a sequence of steps that share
 * ConfigManager.CurrentConfig and the system folders, so every step depends on what the earlier
 * ones left behind. Await wraps each asynchronous job and returns the success flag passed to its
 * callback.
 */
using LAIR.Config;
using LAIR.Core.Device;
using LAIR.Core.IR;
using LAIR.Helpers;
using LAIR.Updater;
using System.Security.Cryptography;
using Xunit;
using static LAIR.Tests.TestSetup;

namespace LAIR.Tests.Updater;

/// <summary>
/// The update jobs against stubs/update-server, which LAIR_UPDATE_URL points at.
/// </summary>
public class UpdaterTests
{
    [Fact]
    public void FirmwareDownloadsIntoTheFirmwareFolderAndConfig()
    {
        Assert.True(Await<bool>(FirmwareManager.CheckForUpdates));
        Assert.True(FirmwareManager.IsRemoteUpdateAvailable());

        Assert.True(Await<bool>(FirmwareManager.StartFirmwareDownload));

        var versions = ConfigManager.CurrentConfig.FirmwareVersions;
        // One file per device type on the server, each saved in the firmware folder and recorded
        // in the config.
        Assert.Equal(["IMM-1.6-AKM.bin", "IRF-0.5-120H.bin", "LTQ-1.6.bin"], versions.Select(v => v.FileName).Order());
        // The config entries keep the Foundry variant and the AKM flag for each file.
        Assert.Equal((IronHeartFoundryType.IRF120H, true), (versions.Single(v => v.Type == LairDeviceType.IRF).IRF_Version, versions.Single(v => v.Type == LairDeviceType.IMM).IsCodecAKM));
        Assert.All(versions, v => Assert.True(File.Exists(Path.Combine(Constants.FILE_LOCATION_SYSTEM_FIRMWARE, v.FileName))));

        // A new check offers nothing that is already downloaded
        Assert.True(Await<bool>(FirmwareManager.CheckForUpdates));
        Assert.False(FirmwareManager.IsRemoteUpdateAvailable());

        // A local file whose checksum no longer matches is dropped at the next check
        string ltq = Path.Combine(Constants.FILE_LOCATION_SYSTEM_FIRMWARE, "LTQ-1.6.bin");
        // The appended text changes the file's MD5, so the next check deletes the file and its
        // config entry, and a new download brings it back.
        File.AppendAllText(ltq, "changed");
        Assert.True(Await<bool>(FirmwareManager.CheckForUpdates));
        Assert.False(File.Exists(ltq));
        Assert.DoesNotContain(ConfigManager.CurrentConfig.FirmwareVersions, v => v.Type == LairDeviceType.LTQ);
        Assert.True(Await<bool>(FirmwareManager.StartFirmwareDownload));
        Assert.Equal("LTQ-1.6.bin", ConfigManager.CurrentConfig.FirmwareVersions.Single(v => v.Type == LairDeviceType.LTQ).FileName);

        // The same version with another checksum is downloaded again under the installed file's name
        File.WriteAllText(ltq, "earlier build");
        ConfigManager.CurrentConfig.FirmwareVersions.Single(v => v.Type == LairDeviceType.LTQ).MD5_Checksum = Convert.ToHexString(MD5.HashData(File.ReadAllBytes(ltq)));
        Assert.True(Await<bool>(FirmwareManager.CheckForUpdates));
        Assert.True(FirmwareManager.IsRemoteUpdateAvailable());
        Assert.True(Await<bool>(FirmwareManager.StartFirmwareDownload));
        Assert.True(File.Exists(ltq));
    }

    [Fact]
    public void IrPackOfTheConfigsDevicesFillsTheSystemIrFolder()
    {
        // With no device IDs in the config, no IR pack is offered.
        ConfigManager.CurrentConfig.DeviceIDs.Clear();
        Assert.True(Await<bool>(IROnlineManager.CheckForUpdates));
        Assert.False(IROnlineManager.IsRemoteUpdateAvailable());

        // Adding the LTQ's ID makes its pack available.
        ConfigManager.CurrentConfig.DeviceIDs.Add((int)LairDeviceType.LTQ);
        Assert.True(Await<bool>(IROnlineManager.CheckForUpdates));
        Assert.True(IROnlineManager.IsRemoteUpdateAvailable());
        Assert.True(Await<bool>(IROnlineManager.DownloadUpdates));

        // The pack's two .lair files fill the system IR folder, and the config records version 1.0
        // for the LTQ.
        Assert.Equal(["LTQ Cab 1.lair", "LTQ Cab 2.lair"], Directory.GetFiles(Constants.FILE_LOCATION_SYSTEM_IR).Select(Path.GetFileName).Order());
        Assert.Equal((LairDeviceType.LTQ, new Version(1, 0)), (ConfigManager.CurrentConfig.IrVersions.Single().Type, ConfigManager.CurrentConfig.IrVersions.Single().Version));
        IRFileManager.LoadIRFiles();
        Assert.Equal(["LTQ Cab 1", "LTQ Cab 2"], IRFileManager.FactoryIRs.Select(i => i.Name));
        // Each factory IR holds 972 * 3 = 2916 bytes.
        Assert.Equal(972 * 3, IRFileManager.FactoryIRs[0].Data.Length);
    }

    [Fact]
    public void SoftwareFindsTheNewestForThisOsAndTheLinuxBranchRefusesIt()
    {
        Assert.True(Await<bool>(SoftwareManager.CheckForUpdates));
        Assert.Equal((new Version(1, 1, 0), OsType.Linux), (SoftwareManager.LatestAvailableVersion!.Version, SoftwareManager.LatestAvailableVersion.Platform));
        // Resetting the current version makes the 1.1.0 Linux release count as newer.
        SoftwareManager.DebugResetCurrentVersion();
        Assert.True(SoftwareManager.IsRemoteUpdateAvailable());

        // On Linux the download reports failure and saves no archive, and running the installer
        // only logs that the file is missing.
        Assert.False(Await<bool>(SoftwareManager.StartDownload));
        SoftwareManager.SetDoSoftwareUpdate();
        SoftwareManager.RunSoftwareInstaller();

        Assert.False(File.Exists(Path.Combine(Constants.FILE_LOCATION_SYSTEM_TEMP, "LAIR-1.1.0.tar.gz")));
        Assert.Contains(Messages.ToList(), m => m.Contains("Linux software updates are not supported yet."));
        Assert.Contains(Messages.ToList(), m => m.Contains("Software file doesn't exist!"));
    }

    [Fact]
    public void AServerThatDoesNotAnswerIsAnError()
    {
        string url = Environment.GetEnvironmentVariable("LAIR_UPDATE_URL")!;
        // Nothing answers at this address, so every check fails and the firmware status becomes
        // Error.
        Environment.SetEnvironmentVariable("LAIR_UPDATE_URL", "http://127.0.0.1:9");
        try
        {
            Assert.False(Await<bool>(FirmwareManager.CheckForUpdates));
            Assert.Equal(RemoteStatus.Error, FirmwareManager.RemoteStatus);
            Assert.False(FirmwareManager.IsRemoteUpdateAvailable());
            Assert.False(Await<bool>(IROnlineManager.CheckForUpdates));
            Assert.False(Await<bool>(SoftwareManager.CheckForUpdates));
        }
        finally
        {
            // Restored in finally so that later tests reach the server again.
            Environment.SetEnvironmentVariable("LAIR_UPDATE_URL", url);
        }
    }

    [Fact]
    public void IrFilesSaveLoadEncryptAndDelete()
    {
        // The data holds the bytes 0 to 255 repeated, 2916 of them.
        var ir = new IrFile(Enumerable.Range(0, 972 * 3).Select(i => (byte)i).ToArray(), "Cab.wav") { Name = "My Cab", Gain = -2 };

        IRFileManager.SaveUser(ir);
        IRFileManager.LoadIRFiles();
        var loaded = IRFileManager.UserIRs.Single(u => u.Equals(ir));
        Assert.Equal(("My Cab", -2f), (loaded.Name, loaded.Gain));
        Assert.Equal(ir.Data, loaded.Data);

        string folder = Directory.CreateTempSubdirectory("lair-ir").FullName;
        IRFileManager.SaveFile(ir, folder, encrypt: true);
        string encrypted = Directory.GetFiles(folder).Single();
        // The encrypted file does not contain the name as plain text, yet it loads back to the
        // same data.
        Assert.DoesNotContain("My Cab", File.ReadAllText(encrypted));
        Assert.Equal(ir.Data, IRFileManager.LoadFromFile(encrypted).Data);

        IRFileManager.DeleteUser(ir);
        IRFileManager.LoadIRFiles();
        // After deletion and a reload the file is gone from UserIRs.
        Assert.DoesNotContain(ir, IRFileManager.UserIRs);
    }
}
