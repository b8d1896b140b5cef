/*
 * Keeps the system IR set in step with a remote index, following the same check-then-download flow
 * as the firmware updater but with one entry per device Type. CheckForUpdates verifies that every
 * IR name listed by each config entry exists in the system IR folder, then fetches the remote
 * index and collects entries that are missing or newer locally and belong to a device in the
 * config's DeviceIDs or to UNKNOWN. DownloadUpdates fetches each collected archive into the temp
 * folder, checks its MD5, hands it to FileManager.ReplaceSystemIRs and saves the updated version
 * list to the config. The static lists and status are shared across these calls, so downloads only
 * happen after a finished check.
 */
using LAIR.Config;
using LAIR.Core.Device;
using LAIR.Helpers;
using Newtonsoft.Json;

namespace LAIR.Updater
{
    public static class IROnlineManager
    {
        /// <summary>
        /// Config entries whose listed IR files all exist in the system IR folder.
        /// </summary>
        private static List<IRVersion> _latestAvailableLocalVersions = new List<IRVersion>();
        /// <summary>
        /// Entries chosen by CheckForNewerIRs for download.
        /// </summary>
        private static List<IRVersion> _latestAvailableRemoteVersions = new List<IRVersion>();
        /// <summary>
        /// Filtered remote index with the highest Version kept for each Type.
        /// </summary>
        private static List<IRVersion> _availableRemoteVersions = new List<IRVersion>();
        /// <summary>
        /// Not public here; it is read only through IsRemoteUpdateAvailable.
        /// </summary>
        private static RemoteStatus _remoteStatus = RemoteStatus.NotChecked;
        public static void CheckForUpdates(Action<bool> taskResult)
        {
            // Both lists are cleared in place before the background task, so results of an earlier
            // check are not offered again.
            _latestAvailableRemoteVersions.Clear();
            _availableRemoteVersions.Clear();
            Task.Run(async () =>
            {
                // Local entries must be known before the remote comparison at the end of
                // GetRemoteVersions.
                CheckLocalIRVersions();
                bool result = await GetRemoteVersions();
                taskResult?.Invoke(result);
            });
        }
        /// <summary>
        /// Downloads run in order; a failure makes the callback get false but does not stop later
        /// downloads, and only successful ones update the local list.
        /// </summary>
        public static void DownloadUpdates(Action<bool> taskResult)
        {
            Task.Run(async () =>
            {
                bool returnValue = true;
                var downloadedVersions = new List<IRVersion>();
                foreach (var remoteVersion in _latestAvailableRemoteVersions)
                {
                    if (!await DownloadAndProcessIR(remoteVersion))
                    {
                        returnValue = false;
                    }
                    else
                    {
                        // successfull download, add to version list
                        downloadedVersions.Add(remoteVersion);
                    }
                }
                // update our local versions with the successful downloads
                foreach (var v in downloadedVersions)
                {
                    // Local entries are matched by Type alone, so a download replaces the first
                    // local entry of that device type.
                    var existing = _latestAvailableLocalVersions.FirstOrDefault(rv =>
                        rv.Type == v.Type
                    );

                    if (existing is not null)
                    {
                        _latestAvailableLocalVersions.Remove(existing);
                        // The old entry leaves the config list and its archive file is deleted
                        // from the temp folder.
                        RemoveIRFromConfig(existing); // remove old file(s) from disk
                    }
                    _latestAvailableLocalVersions.Add(v);
                }

                // Save config
                ConfigManager.CurrentConfig.IrVersions = _latestAvailableLocalVersions;
                // The local list has become the config's list; the status is set to Updated even
                // after a failure.
                ConfigManager.SaveAndOverwriteConfig();
                _remoteStatus = RemoteStatus.Updated;
                taskResult?.Invoke(returnValue);
            });

        }
        /// <summary>
        /// The archive is saved in the temp folder, not the IR folder; only after MD5 verification
        /// is it passed to ReplaceSystemIRs, so a bad download leaves the current IRs in place.
        /// </summary>
        private static async Task<bool> DownloadAndProcessIR(IRVersion version)
        {
            if (string.IsNullOrEmpty(version.FileName))
            {
                return false;
            }
            try
            {
                string localPath = Path.Combine(Constants.FILE_LOCATION_SYSTEM_TEMP, version.FileName);
                await RemoteConnection.GetFileFromUrl(Path.Combine(Constants.APP_URL_IR, version.FileName), localPath);
                if (!VerifyLocalIRZipVersions(version))
                {
                    ErrorManager.Report($"Downloaded IR file {version.FileName} failed verification.", ErrorSeverity.Error);
                    return false;
                }
                FileManager.ReplaceSystemIRs(localPath);

                return true;
            }
            catch (Exception ex)
            {
                ErrorManager.Report($"Error downloading IR file {version.FileName}: {ex.Message}", ErrorSeverity.Error);
                return false;
            }
        }

        /// <summary>
        /// True only after a successful check that found at least one entry; unlike the firmware
        /// updater, an empty result leaves the status at Checked.
        /// </summary>
        public static bool IsRemoteUpdateAvailable()
        {
            if (_remoteStatus != RemoteStatus.Checked)
            {
                return false;
            }
            return _latestAvailableRemoteVersions.Count > 0;

        }
        /// <summary>
        /// Builds the local list in a new list and assigns it once at the end; entries whose IR
        /// files are missing are removed from the config and their archives deleted, with a single
        /// save.
        /// </summary>
        private static void CheckLocalIRVersions()
        {
            List<IRVersion> removeLocalVersions = new();
            List<IRVersion> latestAvailableVersions = new();
            foreach (var v in ConfigManager.CurrentConfig.IrVersions)
            {
                if (!VerifyLocalIRVersions(v))
                {
                    removeLocalVersions.Add(v);
                    continue;
                }
                latestAvailableVersions.Add(v);
            }
            _latestAvailableLocalVersions = latestAvailableVersions;
            // remove erronous entries from config
            // this could be caused by crashes or improper shutdown of the application
            if (removeLocalVersions.Count > 0)
            {
                // Removal waits until after the loop because the config list is being enumerated
                // above.
                foreach (var v in removeLocalVersions)
                {
                    RemoveIRFromConfig(v);
                }
                ConfigManager.SaveAndOverwriteConfig();
            }
        }
        /// <summary>
        /// Null, empty or unreadable index data sets Error and returns false instead of throwing.
        /// </summary>
        private static async Task<bool> GetRemoteVersions()
        {
            string remoteIndex = Constants.APP_URL_IR_VERSIONS;
            try
            {
                var remoteData = await RemoteConnection.GetHttpPage(remoteIndex);
                if (string.IsNullOrEmpty(remoteData))
                {
                    _remoteStatus = RemoteStatus.Error;
                    return false;
                }
                // After filtering, sorting by Version descending before DistinctBy keeps the
                // newest per Type, e.g. versions 3.0 and 3.2 for one type leave only 3.2.
                var remoteVersions = JsonConvert.DeserializeObject<List<IRVersion>>(remoteData);
                if (remoteVersions == null || remoteVersions.Count == 0)
                {
                    _remoteStatus = RemoteStatus.Error;
                    return false;
                }
                // reset to latest remote version
                _availableRemoteVersions = remoteVersions.Where(VerifyRemoteIRVersion)
                    .OrderByDescending(v => v.Version)
                    .DistinctBy(v => v.Type)
                    .ToList();

                // Checked must be set first, as CheckForNewerIRs does nothing for any other
                // status.
                _remoteStatus = RemoteStatus.Checked;
                CheckForNewerIRs();
                return true;
            }
            catch (Exception ex)
            {
                ErrorManager.Report("Error fetching remote IR versions: " + ex.Message, ErrorSeverity.Error);
                _remoteStatus = RemoteStatus.Error;
                return false;
            }
        }

        /// <summary>
        /// An entry qualifies when its Type has no valid local entry or a lower local Version;
        /// equal versions are never offered, whatever the checksum.
        /// </summary>
        private static void CheckForNewerIRs()
        {
            if (_remoteStatus != RemoteStatus.Checked)
            {
                return;
            }
            if (_availableRemoteVersions.Count == 0)
            {
                return;
            }
            foreach (var remoteVersion in _availableRemoteVersions)
            {
                // Check for latest local version
                var localIrVersion = _latestAvailableLocalVersions.FirstOrDefault(v => v.Type == remoteVersion.Type);
                // if no local version force download
                if (localIrVersion is null || localIrVersion.Version < remoteVersion.Version)
                {
                    if (VerifyRemoteIRVersion(remoteVersion))
                    {
                        // UNKNOWN entries are offered without looking at the configured devices.
                        if (remoteVersion.Type == LairDeviceType.UNKNOWN)
                        {
                            _latestAvailableRemoteVersions.Add(remoteVersion);
                        }
                        // Other types are offered only when the config's DeviceIDs holds the
                        // type's integer value, e.g. a device list containing 3 admits entries
                        // whose Type casts to 3.
                        if (ConfigManager.CurrentConfig.DeviceIDs.Contains((int)remoteVersion.Type))
                        {
                            // If the remote version is newer or the local version is invalid, add it to the latest available
                            _latestAvailableRemoteVersions.Add(remoteVersion);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// The config is not saved here; callers save after their removals.
        /// </summary>
        private static void RemoveIRFromConfig(IRVersion v)
        {
            ConfigManager.CurrentConfig.IrVersions.Remove(v);
            // Also remove the IR file from the system if it exists
            string localFilePath = Path.Combine(Constants.FILE_LOCATION_SYSTEM_TEMP, v.FileName);
            if (File.Exists(localFilePath))
            {
                try
                {
                    File.Delete(localFilePath);
                }
                catch (Exception ex)
                {
                    ErrorManager.Report($"Error deleting invalid firmware file {v.FileName}: {ex.Message}", ErrorSeverity.Error);
                }
            }
        }
        /// <summary>
        /// Checks only the entry's fields: a set, non-zero Version, a file name, an MD5 checksum
        /// and at least one IR name.
        /// </summary>
        private static bool VerifyRemoteIRVersion(IRVersion version)
        {
            if (version.Version == null || version.Version == new Version(0, 0))
            {
                return false;
            }
            if (string.IsNullOrEmpty(version.FileName))
            {
                return false;
            }
            if (string.IsNullOrEmpty(version.MD5_Checksum))
            {
                return false;
            }
            if (version.IRNames.Count <= 0)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Field checks first, then the archive in the temp folder must exist and match its MD5;
        /// only a mismatch is reported.
        /// </summary>
        private static bool VerifyLocalIRZipVersions(IRVersion version)
        {
            // check if the file exists and is valid
            string localFilePath = Path.Combine(Constants.FILE_LOCATION_SYSTEM_TEMP, version.FileName);
            if (!VerifyRemoteIRVersion(version))
            {
                return false;
            }
            if (!File.Exists(localFilePath))
            {
                return false;
            }
            else
            {
                // check the MD5 checksum
                if (!EncryptionHelper.CheckMD5FromFilePath(localFilePath, version.MD5_Checksum))
                {
                    ErrorManager.Report($"IR file {version.FileName} failed MD5 checksum verification.", ErrorSeverity.Error);
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Checks that every listed IR name has a .lair file in the system IR folder; an empty name
        /// fails, and an entry with no names passes because the loop never runs.
        /// </summary>
        private static bool VerifyLocalIRVersions(IRVersion version)
        {
            foreach (var irName in version.IRNames)
            {
                if (string.IsNullOrEmpty(irName))
                {
                    return false;
                }
                string checkFile = Path.Combine(Constants.FILE_LOCATION_SYSTEM_IR, irName + ".lair");
                if (!File.Exists(checkFile))
                {
                    ErrorManager.Report($"IR file {irName} does not exist in system IR folder.", ErrorSeverity.Error);
                    return false;
                }
            }
            return true;
        }
    }
}
