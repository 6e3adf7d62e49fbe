/*
 * Stores atoms as files under a root directory taken from the adapter config's path setting, with
 * one subdirectory per volume and, inside it, one folder per first two characters of the atom id.
 * Create or Initialize must run first, because they set the root path, config and connectivity
 * event that the other methods use. Connect then marks the adapter connected if the root directory
 * can be created. Each data operation checks the volatile connected flag first and returns
 * Disconnected without touching disk when it is false. Failures mostly become AdapterStatus values
 * plus an event-log entry, and reads and writes retry failed tries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Nordelin.Core.Adapters.Models;
using Nordelin.Core.Config.Models;
using static Nordelin.Core.Engine.Storage.StoragePool;
using Nordelin.Core.EventLog;
using Nordelin.Core.Util;

namespace Nordelin.Core.Adapters.LocalStorage
{
	public class FileSystemAdapter : INordelinAdapter
	{
		/// <summary>
		/// Key in DeviceSettings whose value becomes the root path; LoadFromConfig rejects a config
		/// without it.
		/// </summary>
		public const string KEY_PATH = "path";
		/// <summary>
		/// A read or write that keeps failing gives up after this many tries, 100 ms apart.
		/// </summary>
		private const int MAX_ATTEMPTS = 50;

		private string _rootPath;
		/// <summary>
		/// Volatile because the retry loops reread it between tries, so a Disconnect on another
		/// thread ends them after the current wait.
		/// </summary>
		private volatile bool _isConnected;
		private readonly ManualResetEvent _disconnectedEvent = new ManualResetEvent(false);
		private AsyncEvent _adapterConnectivityEvent;
		private AdapterConfig _adapterConfig;

		public void Initialize(AsyncEvent connectivityEvent, AdapterConfig adapterConfig)
		{
			// A tier below StorageTier.Tier1 aborts before any field is set, so Create returns
			// null for it.
			if (adapterConfig.Tier < StorageTier.Tier1)
				throw new ArgumentException("tier cannot be less than 1");

			_adapterConnectivityEvent = connectivityEvent;
			_adapterConfig = adapterConfig;
			LoadFromConfig(adapterConfig);
		}

		private void LoadFromConfig(AdapterConfig adapterConfig)
		{
			if (!adapterConfig.DeviceSettings.ContainsKey(KEY_PATH))
				throw new ArgumentException("missing KEY_PATH in device settings");

			SetRootPath(adapterConfig.DeviceSettings[KEY_PATH]);
		}

		public int GetTier()
		{
			return _adapterConfig.Tier;
		}

		public bool IsConnected()
		{
			return _isConnected;
		}

		public AdapterStatus Connect()
		{
			// The connected flag is exactly the result of creating the root directory, so an
			// invalid or unwritable path leaves the adapter Disconnected.
			SetConnectedState(FileUtil.SafeDirectoryCreate(_rootPath));
			return IsConnected() ? AdapterStatus.Success : AdapterStatus.Disconnected;
		}

		public AdapterStatus Disconnect()
		{
			SetConnectedState(false);
			return AdapterStatus.Success;
		}

		public AdapterStatus RemoveAtom(string volumeId, string atomId)
		{
			if (!_isConnected)
				return AdapterStatus.Disconnected;

			try
			{
				var atomPath = GetAtomPath(volumeId, atomId);
				// A false result from the delete helper is reported as NotFound; an exception,
				// such as Substring throwing in GetAtomPath for an atom id shorter than two
				// characters, becomes OperationFailed.
				return FileUtil.SafeFileDelete(atomPath) ? AdapterStatus.Success : AdapterStatus.NotFound;
			}
			catch (Exception ex)
			{
				HeliumEventLog.Instance.Error(ex.ToString());
				return AdapterStatus.OperationFailed;
			}
		}

		public Dictionary<string, string> DescribeAdapter()
		{
			// Reads the path setting from the config rather than _rootPath; after Initialize both
			// hold the same value.
			return new Dictionary<string, string>{ { "Root path", _adapterConfig.DeviceSettings[KEY_PATH] } };
		}

		public AdapterConfig GetConfig()
		{
			return _adapterConfig;
		}

		public AdapterStatus DestroyVolume(string volumeId)
		{
			if (!_isConnected)
				return AdapterStatus.Disconnected;

			try
			{
				var volumeDir = GetVolumeDir(volumeId);
				// Deletes recursively, taking every prefix folder and atom file in the volume with
				// it.
				return FileUtil.SafeDirectoryDelete(volumeDir, true) ? AdapterStatus.Success : AdapterStatus.NotFound;
			}
			catch (Exception ex)
			{
				HeliumEventLog.Instance.Error(ex.ToString());
				return AdapterStatus.OperationFailed;
			}
		}

		public AdapterStatus DescribeVolumes(out string[] volumeIds)
		{
			if (!_isConnected)
			{
				volumeIds = new string[0];
				return AdapterStatus.Disconnected;
			}

			try
			{
				// A missing root yields null ids and NotFound, unlike Describe, which treats a
				// missing volume as an empty Success.
				if (!Directory.Exists(_rootPath))
				{
					volumeIds = null;
					return AdapterStatus.NotFound;
				}

				var volumeDirs = Directory.GetDirectories(_rootPath, "*.*", SearchOption.TopDirectoryOnly);
				volumeIds = new string[volumeDirs.Length];
				var index = 0;

				foreach (var volumeDir in volumeDirs)
				{
					// Only the last path segment is kept, so "<root>/vol1" is reported as "vol1".
					volumeIds[index++] = Path.GetFileName(volumeDir);
				}

				return AdapterStatus.Success;
			}
			catch (Exception ex)
			{
				HeliumEventLog.Instance.Error(ex.ToString());
				volumeIds = null;
				return AdapterStatus.OperationFailed;
			}
		}

		public AdapterStatus Describe(string volumeId, out AtomDescription[] descriptions)
		{
			if (!_isConnected)
			{
				descriptions = new AtomDescription[0];
				return AdapterStatus.Disconnected;
			}

			try
			{
				var volumeDir = GetVolumeDir(volumeId);

				if (!Directory.Exists(volumeDir))
				{
					descriptions = new AtomDescription[0];
					return AdapterStatus.Success;
				}

				// AllDirectories is needed because atoms sit one level down in their two-character
				// prefix folders; keeping only file names makes each entry the atom id.
				var filePaths = Directory.GetFiles(volumeDir, "*.*", SearchOption.AllDirectories);
				descriptions = new AtomDescription[filePaths.Length];
				var index = 0;

				foreach (var filePath in filePaths)
				{
					descriptions[index++] = new AtomDescription(Path.GetFileName(filePath));
				}

				return AdapterStatus.Success;
			}
			catch (Exception ex)
			{
				HeliumEventLog.Instance.Error(ex.ToString());
				descriptions = new AtomDescription[0];
				return AdapterStatus.OperationFailed;
			}
		}

		public AdapterStatus ReadAtom(string volumeId, string atomId, out byte[] atomData)
		{
			if (!_isConnected)
			{
				atomData = null;
				return AdapterStatus.Disconnected;
			}

			try
			{
				var atomPath = GetAtomPath(volumeId, atomId);
				var keepOn = false;
				var attempts = 0;

				do
				{
					// Existence is rechecked on each try, so a file removed between retries ends
					// the loop with NotFound rather than another failed read.
					if (!File.Exists(atomPath))
					{
						atomData = null;
						return AdapterStatus.NotFound;
					}

					keepOn = false;

					try
					{
						atomData = File.ReadAllBytes(atomPath);
						return AdapterStatus.Success;
					}
					catch (Exception ex)
					{
						// The wait doubles as a 100 ms back-off and a disconnect check; once
						// Disconnect runs, WaitOne returns true and the loop stops. A read that
						// keeps failing while connected stops after MAX_ATTEMPTS tries.
						keepOn = ++attempts < MAX_ATTEMPTS && !_disconnectedEvent.WaitOne(100, false);
						// Only the final failure is logged, so a read that succeeds on a retry
						// leaves no log entry.
						if (!keepOn) HeliumEventLog.Instance.Error(ex.ToString());
						atomData = null;
					}
				} while (keepOn && _isConnected);

				// With MAX_ATTEMPTS at 50 the last try skips the wait, so a persistent error costs
				// at most 49 waits of 100 ms, about 4.9 seconds.
				return AdapterStatus.OperationFailed;
			}
			catch (Exception ex)
			{
				HeliumEventLog.Instance.Error(ex.ToString());
				atomData = null;
				return AdapterStatus.OperationFailed;
			}
		}

		public AdapterStatus WriteAtom(string volumeId, string atomId, byte[] atomData)
		{
			if (!_isConnected)
				return AdapterStatus.Disconnected;

			// GetAtomPath runs outside any try block, so an atom id shorter than two characters
			// throws to the caller instead of returning a status.
			var atomPath = GetAtomPath(volumeId, atomId);

			// Both the volume folder and the prefix folder must exist first, because
			// File.WriteAllBytes does not create missing directories.
			if (!CreateAtomPath(volumeId, atomId))
				return AdapterStatus.OperationFailed;

			try
			{
				var keepOn = false;
				var attempts = 0;

				do
				{
					keepOn = false;

					try
					{
						// Overwrites any existing file for the same atom id.
						File.WriteAllBytes(atomPath, atomData);
						return AdapterStatus.Success;
					}
					catch (Exception ex)
					{
						// Each failed write waits 100 ms and retries while connected, at most
						// MAX_ATTEMPTS times. A loop that ends without a write reports a failure.
						keepOn = ++attempts < MAX_ATTEMPTS && !_disconnectedEvent.WaitOne(100, false);
						if (!keepOn) HeliumEventLog.Instance.Error(ex.ToString());
					}
				} while (keepOn && _isConnected);

				return AdapterStatus.OperationFailed;
			}
			catch (Exception)
			{
				return AdapterStatus.OperationFailed;
			}
		}

		public AdapterStatus MoveAtoms(string srcVolumeId, string destVolumeId)
		{
			if (!_isConnected)
				return AdapterStatus.Disconnected;

			try
			{
				// Renames the whole source volume directory to the destination name, so all its
				// atoms move in one call; a false result from the helper becomes NotFound.
				return FileUtil.SafeDirectoryRename(GetVolumeDir(srcVolumeId), GetVolumeDir(destVolumeId))
					? AdapterStatus.Success
					: AdapterStatus.NotFound;
			}
			catch (Exception)
			{
				return AdapterStatus.OperationFailed;
			}
		}

		private void SetRootPath(string path)
		{
			_rootPath = path;
		}

		private void SetConnectedState(bool isConnected)
		{
			_isConnected = isConnected;
			// The event is raised on every call, even when the flag does not change, such as on
			// repeated Disconnect calls.
			_adapterConnectivityEvent.OnEvent(new AdapterConnectivityEventArgs(this));
		}

		/// <summary>
		/// Turns initialization errors, such as a missing path setting or a tier that is too low,
		/// into a logged null result.
		/// </summary>
		public static FileSystemAdapter Create(AsyncEvent connectivityEvent, AdapterConfig adapterConfig)
		{
			try
			{
				var fileSystemAdapter = new FileSystemAdapter();
				fileSystemAdapter.Initialize(connectivityEvent, adapterConfig);
				return fileSystemAdapter;
			}
			catch (Exception ex)
			{
				HeliumEventLog.Instance.Error(ex.ToString());
				return null;
			}
		}

		private bool CreateVolumeDir(string volumeId)
		{
			return FileUtil.SafeDirectoryCreate(GetVolumeDir(volumeId));
		}

		private string GetVolumeDir(string volumeId)
		{
			return Path.Combine(_rootPath, volumeId);
		}

		private bool CreateAtomDir(string volumeId, string atomId)
		{
			return FileUtil.SafeDirectoryCreate(GetAtomDir(volumeId, atomId));
		}

		private string GetAtomDir(string volumeId, string atomId)
		{
			// The first two characters of the atom id pick the subfolder: atom "ab12cd" in volume
			// "v1" lives in "<root>/v1/ab".
			return Path.Combine(GetVolumeDir(volumeId), atomId.Substring(0, 2));
		}

		private bool CreateAtomPath(string volumeId, string atomId)
		{
			// Short-circuits, so the prefix folder is not attempted once creating the volume
			// folder fails.
			return CreateVolumeDir(volumeId) && CreateAtomDir(volumeId, atomId);
		}

		private string GetAtomPath(string volumeId, string atomId)
		{
			// Yields "<root>/<volume>/<first two chars>/<atomId>", for example
			// "<root>/v1/ab/ab12cd".
			return Path.Combine(GetAtomDir(volumeId, atomId), atomId);
		}
	}
}
