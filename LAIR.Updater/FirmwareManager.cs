/*
 * Keeps downloaded device firmware in step with a remote index. CheckForUpdates first checks every
 * firmware entry in the config against its file and MD5 on disk, then fetches the remote list and
 * collects entries that are missing locally or differ from the local ones. IsRemoteUpdateAvailable
 * reports whether that collection is non-empty, and StartFirmwareDownload fetches each collected
 * file, replaces the matching local entries and saves the config. The three version lists and the
 * status are static state shared by these steps, so StartFirmwareDownload only has work after a
 * finished CheckForUpdates. Firmware entries are matched by the triple of Type, IsCodecAKM and
 * IRF_Version.
 */
using LAIR.Config;
using LAIR.Core.Device;
using LAIR.Helpers;
using Newtonsoft.Json;

namespace LAIR.Updater
{
    public static class FirmwareManager
    {

        #region -Remote Firmware Manager

        /// <summary>
        /// Config entries whose files passed verification on disk; rebuilt by each
        /// CheckLocalFirmware and updated after downloads.
        /// </summary>
        private static List<FirmwareVersion> _latestAvailableLocalVersions = new List<FirmwareVersion>();
        /// <summary>
        /// Remote entries chosen for download because they are missing locally, newer, or the same
        /// version with another checksum.
        /// </summary>
        private static List<FirmwareVersion> _latestAvailableRemoteVersions = new List<FirmwareVersion>();
        /// <summary>
        /// Filtered remote index, holding one entry, the highest Version, for each Type, IsCodecAKM
        /// and IRF_Version triple.
        /// </summary>
        private static List<FirmwareVersion> _availableRemoteVersions = new List<FirmwareVersion>();
        public static RemoteStatus RemoteStatus => _remoteStatus;
        /// <summary>
        /// Moves from NotChecked to Checked or Error after a remote fetch, and to Updated after a
        /// download or once a check finds nothing new.
        /// </summary>
        private static RemoteStatus _remoteStatus = RemoteStatus.NotChecked;
        /// <summary>
        /// Returns at once; the callback runs on a thread-pool thread and gets true only if the
        /// remote index was fetched and parsed.
        /// </summary>
        public static void CheckForUpdates(Action<bool> taskResult)
        {
            // A fresh list is set before the background task so entries found by an earlier check
            // are not offered again.
            _latestAvailableRemoteVersions = new List<FirmwareVersion>();
            Task.Run(async () =>
            {
                // Local entries must be rebuilt before the remote fetch, since the comparison at
                // the end of GetRemoteVersions reads them.
                CheckLocalFirmware();
                bool result = await GetRemoteVersions();
                taskResult?.Invoke(result);
            });

        }

        public static bool IsRemoteUpdateAvailable()
        {
            // Before a successful check, or after an error, no update is reported.
            if (_remoteStatus != RemoteStatus.Checked)
            {
                return false;
            }
            if (_latestAvailableRemoteVersions.Count == 0)
            {
                // An empty result marks the firmware as up to date, so further calls return false
                // until the next check.
                _remoteStatus = RemoteStatus.Updated;
                return false;
            }
            else
            {
                return _latestAvailableRemoteVersions.Count > 0;
            }
        }

        /// <summary>
        /// Downloads run one after another in the order of the collected list; a failed file does
        /// not stop the rest, it only makes the callback get false.
        /// </summary>
        public static void StartFirmwareDownload(Action<bool> taskResult)
        {
            Task.Run(async () =>
            {
                bool allSuccess = true;
                var downloadedVersions = new List<FirmwareVersion>();
                foreach (var remoteVersion in _latestAvailableRemoteVersions)
                {
                    bool success = await DownloadAndProcessFirmware(remoteVersion);
                    // Stays true only if every download succeeds; with nothing to download the
                    // callback gets true.
                    allSuccess &= success;
                    if (success)
                    {
                        downloadedVersions.Add(remoteVersion);
                    }
                }
                // update our local versions with the successful downloads
                foreach (var v in downloadedVersions)
                {
                    // Same triple as in CheckForNewerFirmware, so each download replaces the first
                    // local entry with matching Type, IsCodecAKM and IRF_Version.
                    var existing = _latestAvailableLocalVersions.FirstOrDefault(rv =>
                        rv.Type == v.Type &&
                        rv.IsCodecAKM == v.IsCodecAKM &&
                        rv.IRF_Version == v.IRF_Version
                    );

                    if (existing is not null)
                    {
                        _latestAvailableLocalVersions.Remove(existing);
                        // When the file name is the same, the new download was saved under that
                        // same path, so deleting it would remove the new firmware; only a
                        // differently named old file is deleted.
                        if (existing.FileName != v.FileName) RemoveFirmwareFromConfig(existing); // remove old file(s) from disk
                    }
                    _latestAvailableLocalVersions.Add(v);
                }
                // Save config
                ConfigManager.CurrentConfig.FirmwareVersions = _latestAvailableLocalVersions;
                // The local list itself has become the config's list, so later changes to either
                // are seen by both.
                ConfigManager.SaveAndOverwriteConfig();
                // Set even when some downloads failed, so IsRemoteUpdateAvailable returns false
                // until the next check.
                _remoteStatus = RemoteStatus.Updated;
                taskResult.Invoke(allSuccess);
            });
        }

        /// <summary>
        /// Keeps only config entries whose file exists in the system firmware folder and matches
        /// its MD5; failing entries are dropped from the config and their files deleted.
        /// </summary>
        private static void CheckLocalFirmware()
        {
            _latestAvailableLocalVersions = new List<FirmwareVersion>();
            var invalidVersions = new List<FirmwareVersion>();
            foreach (var v in ConfigManager.CurrentConfig.FirmwareVersions)
            {
                if (!VerifyLocalFirmwareFile(v))
                {
                    invalidVersions.Add(v);
                    continue;
                }
                _latestAvailableLocalVersions.Add(v);
            }
            // Remove invalid firmware versions from config
            if (invalidVersions.Count > 0)
            {
                // Removal waits until after the loop because the config list is being enumerated
                // above.
                foreach (var v in invalidVersions)
                {
                    RemoveFirmwareFromConfig(v);
                }
                // The config is saved only when something was removed.
                ConfigManager.SaveAndOverwriteConfig();
            }
        }
        /// <summary>
        /// Removes the entry from the config list and deletes its file from the system firmware
        /// folder; a failed delete is reported, not thrown, and nothing is saved here, so callers
        /// save afterwards.
        /// </summary>
        private static void RemoveFirmwareFromConfig(FirmwareVersion v)
        {
            ConfigManager.CurrentConfig.FirmwareVersions.Remove(v);
            // Also remove the firmware file from the system if it exists
            string localFilePath = Path.Combine(Constants.FILE_LOCATION_SYSTEM_FIRMWARE, v.FileName);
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

        private static async Task<bool> GetRemoteVersions()
        {
            string remoteIndex = Constants.APP_URL_FIRMWARE_VERSIONS;
            try
            {
                var remoteData = await RemoteConnection.GetHttpPage(remoteIndex);
                if (string.IsNullOrEmpty(remoteData))
                {
                    _remoteStatus = RemoteStatus.Error;
                    return false;
                }
                // Entries failing VerifyRemoteFirmwareFile are dropped; sorting by Version
                // descending before DistinctBy keeps the highest version per triple, e.g. two
                // entries for the same triple with 1.2 and 1.5 leave only 1.5. An empty or null
                // list counts as an error, not as no updates.
                var remoteVersions = JsonConvert.DeserializeObject<List<FirmwareVersion>>(remoteData);
                if (remoteVersions == null || remoteVersions.Count == 0)
                {
                    _remoteStatus = RemoteStatus.Error;
                    return false;
                }
                // reset to latest remote version
                _availableRemoteVersions = remoteVersions.Where(VerifyRemoteFirmwareFile)
                    .OrderByDescending(v => v.Version)
                    .DistinctBy(v => (v.Type, v.IsCodecAKM, v.IRF_Version))
                    .ToList();

                // Checked must be set before CheckForNewerFirmware, which does nothing for any
                // other status.
                _remoteStatus = RemoteStatus.Checked;
                CheckForNewerFirmware();
                return true;
            }
            catch (Exception ex)
            {
                // Network or JSON failures end here as false with status Error, so the callback
                // never sees an exception.
                ErrorManager.Report($"Error getting remote firmware versions: {ex.Message}", ErrorSeverity.Error);
                _remoteStatus = RemoteStatus.Error;
                return false;
            }
        }
        /// <summary>
        /// Returns false on a missing file name, a download failure or failed verification; the
        /// file goes straight into the system firmware folder under its remote name.
        /// </summary>
        private static async Task<bool> DownloadAndProcessFirmware(FirmwareVersion version)
        {
            if (string.IsNullOrEmpty(version.FileName))
            {
                return false;
            }
            try
            {
                string localPath = Path.Combine(Constants.FILE_LOCATION_SYSTEM_FIRMWARE, version.FileName);
                await RemoteConnection.GetFileFromUrl(Path.Combine(Constants.APP_URL_FIRMWARE, version.FileName), localPath);
                if (!VerifyLocalFirmwareFile(version))
                {
                    ErrorManager.Report($"Downloaded firmware file {version.FileName} failed verification.", ErrorSeverity.Error);
                    // A file that fails the MD5 check is deleted so no unverified firmware stays
                    // in the system folder.
                    FileManager.DeleteFile(localPath);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                ErrorManager.Report(ex, $"Error downloading firmware: {ex.Message}", ErrorSeverity.Error);
                return false;
            }
        }
        /// <summary>
        /// Fills _latestAvailableRemoteVersions by comparing each filtered remote entry with the
        /// local entry of the same triple.
        /// </summary>
        private static void CheckForNewerFirmware()
        {
            if (_remoteStatus != RemoteStatus.Checked)
            {
                return;
            }
            if (_availableRemoteVersions.Count == 0)
            {
                return;
            }
            // With no local firmware every remote entry is offered; the list then becomes the same
            // instance as _availableRemoteVersions.
            if (_latestAvailableLocalVersions.Count == 0)
            {
                // available and no local versions, set all remotes
                _latestAvailableRemoteVersions = _availableRemoteVersions;
                return;
            }
            // check for newer versions
            foreach (var remoteVersion in _availableRemoteVersions)
            {
                var match = _latestAvailableLocalVersions.FirstOrDefault(v =>
                    v.Type == remoteVersion.Type &&
                    v.IsCodecAKM == remoteVersion.IsCodecAKM &&
                    v.IRF_Version == remoteVersion.IRF_Version
                );

                if (match is null)
                {
                    _latestAvailableRemoteVersions.Add(remoteVersion);
                    continue;
                }
                else
                {
                    // A higher remote Version is offered, e.g. local 2.0 and remote 2.1; an older
                    // remote is never offered.
                    if (remoteVersion.Version > match.Version)
                    {
                        _latestAvailableRemoteVersions.Add(remoteVersion);
                        continue;
                    }
                    else if (remoteVersion.Version == match.Version && remoteVersion.MD5_Checksum != match.MD5_Checksum)
                    {
                        // Equal versions with a different MD5 are offered too, so a file
                        // republished under the same version is fetched again.
                        _latestAvailableRemoteVersions.Add(remoteVersion);
                        continue;
                    }
                }
            }
        }


        /// <summary>
        /// Checks only the entry's fields, not any file: it needs a known Type, a file name and an
        /// MD5 checksum.
        /// </summary>
        private static bool VerifyRemoteFirmwareFile(FirmwareVersion version)
        {
            if (version.Type == LairDeviceType.UNKNOWN)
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
            return true;
        }
        /// <summary>
        /// Applies the field checks, then requires the file in the system firmware folder and a
        /// matching MD5; only a mismatch is reported, a missing file just returns false.
        /// </summary>
        private static bool VerifyLocalFirmwareFile(FirmwareVersion version)
        {
            // check if the file exists and is valid
            string localFilePath = Path.Combine(Constants.FILE_LOCATION_SYSTEM_FIRMWARE, version.FileName);
            if (!VerifyRemoteFirmwareFile(version))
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
                    ErrorManager.Report($"MD5 checksum mismatch for {version.FileName}.", ErrorSeverity.Error);
                    return false;
                }
            }
            return true;
        }
        #endregion
    }
}
