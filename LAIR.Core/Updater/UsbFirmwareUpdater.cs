using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Threading;
using LAIR.Core.Device;
using Serilog;

namespace LAIR.Core.Updater
{
	public class UsbFirmwareUpdater
	{
		Action<UpdateProgress>? _progress;
		UpdateProgress _currentProgress;
		/// <summary>
		/// Static and shared. BeginUpdate clears it, and this class never sets it.
		/// </summary>
		public static bool BackupComplete = false;
		LairManager _deviceManager;
		ILairDevice? _device;
		bool _isAutoUpdate;
		Version _toVersion;
		
		// This is when the device will start rebooting while flashing
		public static event Action<bool>? IsRebooting;	
		
		public UsbFirmwareUpdater(LairManager deviceManager, bool isAutoUpdate = true, Version? toVersion = null)
		{
			_deviceManager = deviceManager;
			_device = deviceManager.CurrentDevice;
			_currentProgress = new UpdateProgress();
			_isAutoUpdate = isAutoUpdate;
			_toVersion = toVersion ?? new Version();
		}
		
		public void BeginUpdate(string filePath, Action<UpdateProgress> progress)
		{
			_progress = progress;
			BackupComplete = false;
			_currentProgress = new UpdateProgress();
			_progress.Invoke(_currentProgress);

			// The task is not awaited. The rethrow in BeginUpdateAsync stays in the task, so
			// callers learn of failure only through the UpdateFailed progress state.
			Task.Run(() => BeginUpdateAsync(filePath));
		}

		private async Task BeginUpdateAsync(string filePath)
		{
			try
			{
				await DoFirmwareTransfer(filePath);

				if (_isAutoUpdate)
				{
					_currentProgress.State = UpdateState.AutoReboot;
				}
				else
				{
					_currentProgress.State = UpdateState.ManualReboot;
				}
				
				_progress?.Invoke(_currentProgress);

				await WaitForReboot();

				_currentProgress.State = UpdateState.RebootComplete;
				_progress?.Invoke(_currentProgress);

				_currentProgress.State = UpdateState.UpdateComplete;
				_progress?.Invoke(_currentProgress);
			}
			catch (Exception ex)
			{
				Log.Error("[Upd] Update Failed: " + ex.Message);
				Log.Error(ex.StackTrace ?? "");

				_currentProgress.State = UpdateState.UpdateFailed;
				_progress.Invoke(_currentProgress);
				throw;
			}
		}

		async Task DoFirmwareTransfer(string filePath)
		{
			// Setup and validate firmware update file
			_currentProgress.State = UpdateState.FirmwareSetup;
			_progress.Invoke(_currentProgress);
			CheckFirmwareFile(filePath);

			// Backup device settings and calibration
			_currentProgress.State = UpdateState.BackingUp;
			_progress.Invoke(_currentProgress);
			await BackupDevice();

			// Start the firmware update
			_currentProgress.State = UpdateState.UpdateStart;
			_progress.Invoke(_currentProgress);
			await StartDeviceUpdate(filePath);
		}

		async Task BackupDevice()
		{
			// Manual updates skip this step.
			if (!_isAutoUpdate)
				return;
			
			await Task.Delay(100);
		}

		async Task RestoreBackup()
		{
			await Task.Delay(100);
		}
		
		async Task StartDeviceUpdate(string filePath)
		{
			_device?.StartFirmwareUpdate(filePath, ProgressUpdate);
			
			int taskTimeoutCount = 0;
			// Waits until ProgressUpdate reports more than 99. The counter never resets, so the
			// whole transfer must get there within 50 × 100 ms, about 5 s. Without a device
			// nothing reports and this times out.
			while (_currentProgress.Percentage <= 99)
			{
				if (++taskTimeoutCount > 50)
					throw new TimeoutException("Timeout whilst waiting for the firmware transfer");
				await Task.Delay(100);
			}
		}

		void CheckFirmwareFile(string filePath)
		{
			if (!File.Exists(filePath))
			{
				throw new IOException($"File does not exist: {filePath}");
			}
		}

		async Task WaitForReboot()
		{
			const int taskDelayMs = 200;
			const int taskTimeoutSeconds = 180;  // Since a device can get stuck rebooting badly
			// 180 * 1000 / 200 = 900 polls.
			const int taskTimeoutThreshold = taskTimeoutSeconds * 1000 / taskDelayMs;
			int taskTimeoutCount = 0;

			IsRebooting?.Invoke(true);

			// Only auto updates send the restart. Manual updates wait for the device to restart
			// some other way.
			if (_currentProgress.State == UpdateState.AutoReboot)
			{
				_device?.SendRestart();
			}
			
			do
			{
				if (_deviceManager.IsConnected)
				{
					// Still connected in auto mode, so the restart is re-sent on every 200 ms
					// poll.
					if (_currentProgress.State == UpdateState.AutoReboot)
					{
						// This is a workaround for a firmware stability issue when LAIR was booting after an update
						// It now reboots twice without bother the end user.
						// So send the reboot command again just to make sure that the reboot is actually happening.
						// If its already rebooted, then this code should skip to the next else check
						_device?.SendRestart();
					}
				}
				else if(!_deviceManager.IsConnected && _deviceManager.AvailableDevices.Count > 0)
				{
					// Run on the UI thread, so the connection events raised inside reach handlers
					// there.
					Dispatcher.UIThread.Invoke(() =>
					{
						_deviceManager.ConnectToDeviceAtIndex(0);
					});
					IsRebooting?.Invoke(false);
					// Leaving before the delay keeps the counter below the threshold, so no
					// timeout is thrown.
					break;
				}
			
				await Task.Delay(taskDelayMs);
				taskTimeoutCount ++;

			} while (taskTimeoutCount < taskTimeoutThreshold);
			
			if (taskTimeoutCount >= taskTimeoutThreshold)
			{
				IsRebooting?.Invoke(false);
				throw new TimeoutException("Timeout whilst waiting for reboot");
			}
		}
		
		/// <summary>
		/// Every callback switches the state to Updating. Percentage is taken directly from
		/// ProgressAmount, which is 0 to 100.
		/// </summary>
		void ProgressUpdate(LairUpdateProgressInfo updateInfo)
		{
			_currentProgress.State = UpdateState.Updating;
			_currentProgress.Percentage = updateInfo.ProgressAmount;
			_progress.Invoke(_currentProgress);
		}
	}
}
