/*
 * Checks a remote JSON list for a newer build for this operating system, downloads it to the
 * system temp folder with an MD5 check, and launches it. The methods share static state and need a
 * set order: CheckForUpdates fills LatestAvailableVersion, StartDownload fetches that file,
 * SetDoSoftwareUpdate raises the flag, and RunSoftwareInstaller opens the same temp path. Outcomes
 * reach callers through bool callbacks. Download and lookup failures are reported through
 * ErrorManager and become false, while launch errors propagate.
 */
using LAIR.Config;
using LAIR.Helpers;
using System.Diagnostics;

namespace LAIR.Updater;

public static class SoftwareManager
{
    /// <summary>
    /// Filled on first use by IsRemoteUpdateAvailable; stays null when no loaded assembly is named
    /// LAIR.
    /// </summary>
    public static Version? CurrentVersion { get; private set; }
    /// <summary>
    /// Holds the highest acceptable remote entry, or null when none matches; both download and
    /// install read it.
    /// </summary>
    public static SoftwareVersion? LatestAvailableVersion { get; private set; }
    public static bool DoSoftwareUpdate { get; private set; }


    public static Version? GetCurrentVersion()
    {   
        // Matches loaded assemblies by simple name, so it yields null if that assembly is not
        // loaded.
        var thisAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "LAIR");
        return thisAssembly?.GetName().Version;
    }

    public static bool IsRemoteUpdateAvailable()
    {
        // Null means no check has succeeded or no entry suited this platform.
        if (LatestAvailableVersion == null)
            return false;

        CurrentVersion ??= GetCurrentVersion();

        // Compare versions
        return LatestAvailableVersion.Version > CurrentVersion;
    }

    public static void DebugResetCurrentVersion()
    {
        CurrentVersion = new Version(0, 0, 0, 0);
    }

    public static void CheckForUpdates(Action<bool>? taskResult)
    {
        // Runs on a thread-pool thread, so the method returns at once and the callback fires on
        // that thread.
        Task.Run(async () =>
        {
            bool result = await GetRemoteVersions();
            taskResult?.Invoke(result);

        });
    }

    /// <summary>
    /// Callers cannot await this async void method, so the callback is the only way to learn the
    /// result. The catch keeps exceptions inside it.
    /// </summary>
    public static async void StartDownload(Action<bool>? taskResult)
    {
        if (LatestAvailableVersion == null)
        {
            taskResult?.Invoke(false);
            return;
        }

        try
        {
            var result = await DownloadAndProcessSoftware(LatestAvailableVersion);
            taskResult?.Invoke(result);
        }
        catch (Exception ex)
        {
            ErrorManager.Report(ex, "Error downloading software: "+ex.Message, ErrorSeverity.Medium);
            taskResult?.Invoke(false);
        }
    }

    private static async Task<bool> DownloadAndProcessSoftware(SoftwareVersion version)
    {
        // The file name builds both paths and the checksum verifies the result, so both are
        // required.
        if (string.IsNullOrEmpty(version.FileName) || string.IsNullOrEmpty(version.MD5_Checksum))
            return false;

        try
        {
            // RunSoftwareInstaller later rebuilds this same temp path.
            var localpath = Path.Combine(Constants.FILE_LOCATION_SYSTEM_TEMP, version.FileName);
            var fileUrl = Path.Combine(Constants.APP_URL_WINDOWS, version.FileName);

            // The Windows URL is the default and Mac replaces it. On Linux it throws, and the
            // catch below reports this and returns false.
            if (SystemInfo.IsMac())
            {
                fileUrl = Path.Combine(Constants.APP_URL_MAC, version.FileName);
            }
            else if (SystemInfo.IsLinux())
            {
                throw new NotSupportedException("Linux software updates are not supported yet.");
            }

            // Empties the temp folder before the download. A file that cannot be deleted is
            // reported and does not stop the download.
            CleanTempDirectory();

            await RemoteConnection.GetFileFromUrl(fileUrl, localpath);

            // If the file does not match the listed checksum, the download counts as failed.
            if (!EncryptionHelper.CheckMD5FromFilePath(localpath, version.MD5_Checksum))
            {
                ErrorManager.Report("MD5 checksum mismatch for " + version.FileName + ".", ErrorSeverity.Low);
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            ErrorManager.Report(ex, "Error downloading new software: "+ex.Message, ErrorSeverity.Low);
            return false;
        }
    }

    private static async Task<bool> GetRemoteVersions()
    {
        string url = Constants.APP_URL_SW_VERSIONS;

        try
        {
            string json = await RemoteConnection.GetHttpPage(url);
            // An empty response counts as failure without a report.
            if (string.IsNullOrEmpty(json))
                return false;

            var versions = Newtonsoft.Json.JsonConvert.DeserializeObject<List<SoftwareVersion>>(json);
            if (versions == null || versions.Count == 0)
            {
                ErrorManager.Report("No software versions found in remote list.", ErrorSeverity.Low);
                return false;
            }

            // Example: with 1.2.0 for Windows and 1.3.0 for Mac, a Windows machine keeps only
            // 1.2.0. If nothing passes, this returns true with a null result.
            LatestAvailableVersion = versions
                .Where(v => VerifyRemoteSoftwareFile(v))
                .OrderByDescending(v => v.Version)
                .FirstOrDefault();

            return true;
        }
        catch (Exception ex)
        {
            ErrorManager.Report(ex, "Error fetching remote version list: "+ex.Message, ErrorSeverity.Low);
            return false;
        }
    }

    private static bool VerifyRemoteSoftwareFile(SoftwareVersion version)
    {
        // The platform must equal SystemInfo.Os exactly.
        if (version.Platform != SystemInfo.Os)
            return false;
        if (string.IsNullOrEmpty(version.FileName))
            return false;
        if (string.IsNullOrEmpty(version.MD5_Checksum))
            return false;
        return true;
    }

    /// <summary>
    /// Only sets the flag. Nothing runs until RunSoftwareInstaller, and nothing here clears it.
    /// </summary>
    public static void SetDoSoftwareUpdate()
    {
        DoSoftwareUpdate = true;
    }
    public static void RunSoftwareInstaller()
    {
        if (DoSoftwareUpdate == false) return;

        if (LatestAvailableVersion == null)
        {
            ErrorManager.Report("No software version available to install.", ErrorSeverity.Low);
            return;
        }

        // Must match the path DownloadAndProcessSoftware saved to.
        var localpath = Path.Combine(Constants.FILE_LOCATION_SYSTEM_TEMP, LatestAvailableVersion.FileName);

        if (!File.Exists(localpath))
        {
            ErrorManager.Report("Software file doesn't exist!", ErrorSeverity.Low);
            return;
        }

        try
        {
            if (SystemInfo.IsWindows())
            {
                // GetDirectoryName can return null, for example for a root path.
                string workingDir = Path.GetDirectoryName(localpath) ?? "";

                // With shell execute on, the shell opens the file by its association.
                var psi = new ProcessStartInfo
                {
                    FileName = localpath,
                    WorkingDirectory = workingDir,
                    UseShellExecute = true
                };

                Process.Start(psi);
            }
            else if (SystemInfo.IsLinux())
            {
                // Starts the downloaded file directly as an executable.
                Process.Start(localpath);
            }
            else if (SystemInfo.IsMac())
            {
                // Use macOS `open` command
                var openInfo = new ProcessStartInfo("open");
                // ArgumentList passes the path as one argument, so spaces do not split it.
                openInfo.ArgumentList.Add(localpath);
                Process.Start(openInfo);
            }
        }
        catch (Exception)
        {
            // A bare throw rethrows with the original stack trace.
            throw; // Let caller handle it
        }
    }


    private static void CleanTempDirectory()
    {
        // Throws if the folder does not exist. During a download, that exception is caught and
        // reported.
        var files = Directory.GetFiles(Constants.FILE_LOCATION_SYSTEM_TEMP);
        foreach (var file in files)
        {
            try
            {
                File.Delete(file);
            }
            catch (Exception ex)
            {
                ErrorManager.Report(ex, $"Error deleting existing file in the temp {file}: {ex.Message}", ErrorSeverity.Low);
            }
        }
    }
}
