using System;
using System.Collections.Generic;

using Nordelin.Core.Adapters;
using Nordelin.Core.Adapters.Models;
using Nordelin.Core.Config;
using Nordelin.Core.Config.Models;
using static Nordelin.Core.Engine.Storage.StoragePool;
using Nordelin.Core.EventLog;
using Nordelin.Core.Util;
using Nordelin.Core.Web.RestClient;

using NordelinServer.Adapter.Models;

namespace NordelinServer.Adapter
{
	public class NordelinServerAdapter : INordelinAdapter
	{
		public const string KEY_ACCESS_ID = "access_id";
		public const string KEY_ACCESS_SECRET = "access_secret";

		private RestClient _client;
		/// <summary>
		/// Volatile because the flag is read by every request method and set by Connect and
		/// Disconnect, possibly on different threads.
		/// </summary>
		private volatile bool _isConnected;
		private AdapterConfig _adapterConfig;
		private string _accessId, _secretKey;
		private AsyncEvent _connectivityEvent;

		public void Initialize(AsyncEvent connectivityEvent, AdapterConfig adapterConfig)
		{
			_connectivityEvent = connectivityEvent;
			_adapterConfig = adapterConfig;
			LoadFromConfig(adapterConfig);
		}

		/// <summary>
		/// The indexer throws when a key is absent, which makes Create log the error and return
		/// null.
		/// </summary>
		private void LoadFromConfig(AdapterConfig adapterConfig)
		{
			_accessId = adapterConfig.DeviceSettings[KEY_ACCESS_ID];
			_secretKey = adapterConfig.DeviceSettings[KEY_ACCESS_SECRET];
		}

		/// <summary>
		/// Return the "speed tier" of the adapter. 
		/// This value is used by the storage pool to determine atoms replication order. 
		/// For example. An adapter which is connected to local disks will have a higher tier than a cloud adapter. 
		/// </summary>
		/// <returns>The adapter tier (speed)</returns>
		public int GetTier()
		{
			return _adapterConfig.Tier;
		}

		/// <summary>
		/// Is the adapter connected to its source?
		/// </summary>
		/// <returns>True/False</returns>
		public bool IsConnected()
		{
			return _isConnected;
		}

		/// <summary>
		/// Retrieves an adapter description.
		/// </summary>
		public Dictionary<string, string> DescribeAdapter()
		{
			var result = new Dictionary<string, string>();

			// Reads the ID from the config again rather than the cached field; the secret is never
			// included.
			result.Add("AccessId", _adapterConfig.DeviceSettings[KEY_ACCESS_ID]);

			return result;
		}

		/// <summary>
		/// Return the adapter configuration.
		/// </summary>
		public AdapterConfig GetConfig()
		{
			return _adapterConfig;
		}

		/// <summary>
		/// Connects the adapter to its source. 
		/// </summary>
		/// <returns>True/False</returns>
		/// <remarks>This method should only verify credentials and/or other adapter properties.
		/// No actual connection is established until the first service request attempt is made.</remarks>
		public AdapterStatus Connect()
		{
			// A second call keeps the existing client and raises no connectivity event.
			if (_isConnected)
			{
				return AdapterStatus.Success;
			}

			GetClient();

			SetConnectedState(true);

			return AdapterStatus.Success;
		}

		/// <summary>
		/// Disconnects the adapter from its source.
		/// </summary>
		/// <returns>True/False</returns>
		public AdapterStatus Disconnect()
		{
			SetConnectedState(false);
			return AdapterStatus.Success;
		}

		/// <summary>
		/// Atom removal is not supported by this adapter.
		/// An I/O error is reported if the adapter is not connected.
		/// </summary>
		/// <param name="volumeId">Target volume ID</param>
		/// <param name="atomId">Target atom ID</param>
		/// <returns>I/O error or method-not-supported report</returns>
		public AdapterStatus RemoveAtom(string volumeId, string atomId)
		{
			// The not-connected check comes first, so callers can tell a missing connection apart
			// from the unsupported operation.
			if (!_isConnected)
			{
				return AdapterStatus.Disconnected;
			}

			return AdapterStatus.NotSupported;
		}

		/// <summary>
		/// Moving atoms between volumes is not supported by this adapter; the service has no route
		/// for it. An I/O error is reported if the adapter is not connected.
		/// </summary>
		public AdapterStatus MoveAtoms(string srcVolumeId, string destVolumeId)
		{
			if (!_isConnected)
			{
				return AdapterStatus.Disconnected;
			}

			return AdapterStatus.NotSupported;
		}

		/// <summary>
		/// Volume destruction is not supported by this adapter.
		/// An I/O error is reported if the adapter is not connected.
		/// </summary>
		/// <param name="volumeId">Target volume ID</param>
		/// <returns>I/O error or method-not-supported report</returns>
		public AdapterStatus DestroyVolume(string volumeId)
		{
			if (!_isConnected)
			{
				return AdapterStatus.Disconnected;
			}

			return AdapterStatus.NotSupported;
		}

		/// <summary>
		/// Returns a list of volumes available for I/O.
		/// </summary>
		/// <param name="volumeIds">Returned volume identifier list</param>
		/// <returns>True/False (Success) + I/O error report</returns>
		/// <remarks>
		/// This method should never block for extended amounts of time and/or return huge result sets.
		/// (ie. prefer pagination when dealing with storage resource enumerations)
		/// </remarks>
		public AdapterStatus DescribeVolumes(out string[] volumeIds)
		{
			// Every path assigns the out value, so on error callers get an empty array, never
			// null.
			if (!_isConnected)
			{
				volumeIds = new string[] { };
				return AdapterStatus.Disconnected;
			}

			AdapterStatus adapterStatus = AdapterStatus.Success;
			try
			{
				var resource = "/storage/describe/volumes.xml";
				NordelinVolumesListResponse response = _client.InvokeGet<NordelinVolumesListResponse>(
					"describeVolumes",
					resource);
				volumeIds = response.Volumes;
			}
			catch (HeliumWebConnectFailureException)
			{
				adapterStatus = AdapterStatus.Disconnected;
				volumeIds = new string[] { };
			}
			catch (Exception ex)
			{
				HeliumEventLog.Instance.Error(ex.ToString());
				adapterStatus = AdapterStatus.OperationFailed;
				volumeIds = new string[] { };
			}

			return adapterStatus;
		}

		/// <summary>
		/// Returns a list of stored atoms for the given volume ID.
		/// </summary>
		/// <param name="volumeId">Target volume ID</param>
		/// <param name="descriptions">Returned atom description list, empty if the given volume does not exist.</param>
		/// <returns>True/False (Success) + I/O error report</returns>
		/// <remarks>
		/// This method should never block for extended amounts of time and/or return huge result sets.
		/// (ie. prefer pagination when dealing with storage resource enumerations)
		/// </remarks>
		public AdapterStatus Describe(string volumeId, out AtomDescription[] descriptions)
		{
			if (!_isConnected)
			{
				descriptions = new AtomDescription[] { };
				return AdapterStatus.Disconnected;
			}

			AdapterStatus adapterStatus = AdapterStatus.Success;
			try
			{
				// The volume ID goes into the path as is, e.g. "v1" gives
				// "/storage/describe/v1.xml".
				var resource = string.Format("/storage/describe/{0}.xml", volumeId);
				NordelinAtomsListResponse response = _client.InvokeGet<NordelinAtomsListResponse>(
					"readAtom",
					resource);
				descriptions = response.AtomDescriptions;
			}
			catch (HeliumWebConnectFailureException)
			{
				adapterStatus = AdapterStatus.Disconnected;
				descriptions = new AtomDescription[] { };
			}
			catch (HeliumNotFoundException)
			{
				adapterStatus = AdapterStatus.Success;
				descriptions = new AtomDescription[] { };
			}
			catch (Exception ex)
			{
				HeliumEventLog.Instance.Error(ex.ToString());
				adapterStatus = AdapterStatus.OperationFailed;
				descriptions = new AtomDescription[] { };
			}

			return adapterStatus;
		}

		/// <summary>
		/// Reads the specified atom.
		/// </summary>
		/// <param name="volumeId">Target volume ID</param>
		/// <param name="atomId">Target atom ID</param>
		/// <param name="atomData">Returned atom data.</param>
		/// <returns>True/False (Success) + I/O error report</returns>
		/// <remarks>
		/// This method SHOULD NOT perform any "deep" checks on the read data except for validating the overall result.
		/// (ie. if one fails because of an I/O error, throw/return error)
		/// This method should never block for extended amounts of time and/or return huge data buffers.
		/// </remarks>
		public AdapterStatus ReadAtom(string volumeId, string atomId, out byte[] atomData)
		{
			if (!_isConnected)
			{
				// Unlike the listing methods, a failed read returns null data rather than an empty
				// array.
				atomData = null;
				return AdapterStatus.Disconnected;
			}

			AdapterStatus adapterStatus = AdapterStatus.Success;
			try
			{
				var resource = string.Format("/storage/read/{0}/{1}.xml", volumeId, atomId);
				atomData = _client.InvokeBinaryGet(resource);
			}
			catch (HeliumWebConnectFailureException)
			{
				adapterStatus = AdapterStatus.Disconnected;
				atomData = null;
			}
			catch (Exception ex)
			{
				HeliumEventLog.Instance.Error(ex.ToString());
				adapterStatus = AdapterStatus.OperationFailed;
				atomData = null;
			}

			return adapterStatus;
		}

		/// <summary>
		/// Writes the atom data. Overwrites any existing atom silently. 
		/// Returns an error if write access is denied.
		/// </summary>
		/// <param name="volumeId">Target volume ID</param>
		/// <param name="atomId">Target atom ID</param>
		/// <param name="atomData">Data to write to the atom.</param>
		/// <returns>Operation success, operation error reason</returns>
		/// <remarks>
		/// This method should never block for extended amounts of time and/or return huge data buffers.
		/// </remarks>
		public AdapterStatus WriteAtom(string volumeId, string atomId, byte[] atomData)
		{
			if (!_isConnected)
			{
				return AdapterStatus.Disconnected;
			}

			AdapterStatus adapterStatus = AdapterStatus.Success;
			try
			{
				var resource = string.Format("/storage/write/{0}/{1}.xml", volumeId, atomId);
				// The status response is parsed but not inspected; only exceptions turn into an
				// error result.
				_client.InvokePost<NordelinStatusResponse>("writeAtom", resource, atomData);
			}
			catch (HeliumWebConnectFailureException)
			{
				adapterStatus = AdapterStatus.Disconnected;
			}
			catch (HeliumAccessDeniedException)
			{
				adapterStatus = AdapterStatus.AccessDenied;
			}
			catch (Exception ex)
			{
				HeliumEventLog.Instance.Error(ex.ToString());
				adapterStatus = AdapterStatus.OperationFailed;
			}

			return adapterStatus;
		}

		/// <summary>
		/// Returns null instead of throwing when initialization fails, e.g. when a credential key
		/// is missing from the settings.
		/// </summary>
		public static INordelinAdapter Create(AsyncEvent connectivityEvent, AdapterConfig adapterConfig)
		{
			INordelinAdapter result;
			try
			{
				result = new NordelinServerAdapter();
				result.Initialize(connectivityEvent, adapterConfig);
			}
			catch (Exception ex)
			{
				HeliumEventLog.Instance.Error(ex.ToString());
				result = null;
			}

			return result;
		}

		/// <summary>
		/// The flag is set before the event fires so handlers that call IsConnected see the new
		/// state.
		/// </summary>
		private void SetConnectedState(bool isConnected)
		{
			_isConnected = isConnected;
			_connectivityEvent.OnEvent(new AdapterConnectivityEventArgs(this));
		}

		private void GetClient()
		{
			// Each call builds a new client from the global service address and signs requests
			// with HMAC using the configured ID and secret.
			_client = RestClient.Create(CoreSettings.Instance.NordelinServiceURI);
			_client.Config.AuthHMACSecretId = _accessId;
			_client.Config.AuthHMACSecretKey = _secretKey;
		}
	}
}
