/*
 * Implements the storage adapter contract over a REST server whose base URL comes from the
 * server_url device setting. Create, or the constructor followed by Initialize, must run first,
 * because GetTier, DescribeAdapter, Connect and Disconnect read the stored config or event.
 * Connect builds the REST client, marks the adapter connected and raises a connectivity event.
 * Until then, each volume and atom operation except MoveAtoms returns Disconnected without sending
 * a request. Operations map volumes onto /manage paths and atoms onto /volume/{volume}/{atom}
 * paths, and they turn exceptions into AdapterStatus codes instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Net;
using NormeTix.Adapter.Models;
using Nordelin.Core.Adapters;
using Nordelin.Core.Adapters.Models;
using Nordelin.Core.Config.Models;
using Nordelin.Core.EventLog;
using Nordelin.Core.Util;
using Nordelin.Core.Web.RestClient;

namespace NormeTix.Adapter
{
    public class NebulaAdapter : INordelinAdapter
    {
        /// <summary>
        /// Key under which DeviceSettings holds the server base URL read by DescribeAdapter and
        /// GetClient.
        /// </summary>
        public const string KEY_SERVER_URL = "server_url";

        /// <summary>
        /// Null until the first Connect, which is why the operations check _isConnected before they
        /// use it.
        /// </summary>
        private RestClient _client;
        /// <summary>
        /// Each volume and atom operation except MoveAtoms reads this flag as a gate. volatile
        /// makes a write from Connect or Disconnect visible to other threads without a lock.
        /// </summary>
        private volatile bool _isConnected;
        private AsyncEvent _connectivityEvent;
        private AdapterConfig _adapterConfig;

        public NebulaAdapter()
        {
        }

        /// <summary>
        /// Only stores the two references: no client is built and nothing is validated until
        /// Connect.
        /// </summary>
        public void Initialize(AsyncEvent connectivityEvent, AdapterConfig adapterConfig)
        {
            _connectivityEvent = connectivityEvent;
            _adapterConfig = adapterConfig;
        }

        public int GetTier()
        {
            return _adapterConfig.Tier;
        }

        public bool IsConnected()
        {
            return _isConnected;
        }

        public Dictionary<string, string> DescribeAdapter()
        {
            Dictionary<string, string> description = new Dictionary<string, string>();
            // Each call returns a new one-entry dictionary, so callers may change it freely.
            description.Add("Server URL", _adapterConfig.DeviceSettings[KEY_SERVER_URL]);
            return description;
        }

        public AdapterConfig GetConfig()
        {
            return _adapterConfig;
        }

        public AdapterStatus Connect()
        {
            // A repeated Connect keeps the existing client and raises no second connectivity
            // event.
            if (_isConnected)
            {
                return AdapterStatus.Success;
            }

            // A fresh client is built from the current server_url on each change from disconnected
            // to connected.
            GetClient();

            // No request reaches the server here.
            SetConnectedState(true);

            return AdapterStatus.Success;
        }

        public AdapterStatus Disconnect()
        {
            // The connectivity event fires even when the adapter is already disconnected. The old
            // client stays in place until a later Connect replaces it.
            SetConnectedState(false);
            return AdapterStatus.Success;
        }

        public AdapterStatus RemoveAtom(string volumeId, string atomId)
        {
            if (!_isConnected)
            {
                return AdapterStatus.Disconnected;
            }

            AdapterStatus result;
            try
            {
                // For example, volume "v1" and atom "a7" give /volume/v1/a7. string.Format inserts
                // the ids as given, without URL escaping.
                string path = string.Format("/volume/{0}/{1}", volumeId, atomId);
                _client.InvokeDelete<NebulaStatusResponse>("deleteAtom", path);
                result = AdapterStatus.Success;
            }
            catch (WebException ex)
            {
                result = AdapterStatus.OperationFailed;
                // A 404 becomes Success, so removing an atom that does not exist still succeeds.
                // Other HTTP errors, and failures with no response such as timeouts, stay
                // OperationFailed and, unlike other exceptions, are not logged.
                if (ex.Response is HttpWebResponse)
                {
                    HttpWebResponse httpResp = ex.Response as HttpWebResponse;
                    if (httpResp.StatusCode == HttpStatusCode.NotFound)
                    {
                        result = AdapterStatus.Success;
                    }
                }
            }
            catch (Exception ex)
            {
                HeliumEventLog.Instance.Error(ex.ToString());
                result = AdapterStatus.OperationFailed;
            }
            return result;
        }

        public AdapterStatus DestroyVolume(string volumeId)
        {
            if (!_isConnected)
            {
                return AdapterStatus.Disconnected;
            }

            AdapterStatus result;
            try
            {
                // Uses the /manage prefix, unlike the atom paths. Error handling matches
                // RemoveAtom, including treating a 404 as Success.
                string path = string.Format("/manage/volume/{0}", volumeId);
                _client.InvokeDelete<NebulaStatusResponse>("destroyVolume", path);
                result = AdapterStatus.Success;
            }
            catch (WebException ex)
            {
                result = AdapterStatus.OperationFailed;
                if (ex.Response is HttpWebResponse)
                {
                    HttpWebResponse httpResp = ex.Response as HttpWebResponse;
                    if (httpResp.StatusCode == HttpStatusCode.NotFound)
                    {
                        result = AdapterStatus.Success;
                    }
                }
            }
            catch (Exception ex)
            {
                HeliumEventLog.Instance.Error(ex.ToString());
                result = AdapterStatus.OperationFailed;
            }
            return result;
        }

        public AdapterStatus DescribeVolumes(out string[] volumeIds)
        {
            if (!_isConnected)
            {
                // On every non-success path the out array is empty rather than null, so callers
                // can iterate it without a null check.
                volumeIds = new string[0];
                return AdapterStatus.Disconnected;
            }

            AdapterStatus result = AdapterStatus.Success;
            try
            {
                string path = "/manage/volumes";
                NebulaVolumesListResponse response = _client.InvokeGet<NebulaVolumesListResponse>("describeVolumes", path);
                // Ids come straight from the XML, so a volume without a <volume-id> element yields
                // a null entry.
                volumeIds = response.VolumeIds;
            }
            catch (HeliumWebConnectFailureException)
            {
                // A connect failure is reported as Disconnected but leaves _isConnected true, so
                // the next call still tries the server.
                result = AdapterStatus.Disconnected;
                volumeIds = new string[0];
            }
            catch (Exception ex)
            {
                HeliumEventLog.Instance.Error(ex.ToString());
                result = AdapterStatus.OperationFailed;
                volumeIds = new string[0];
            }
            return result;
        }

        public AdapterStatus Describe(string volumeId, out AtomDescription[] descriptions)
        {
            if (!_isConnected)
            {
                descriptions = new AtomDescription[0];
                return AdapterStatus.Disconnected;
            }

            AdapterStatus result = AdapterStatus.Success;
            try
            {
                String path = string.Format("/volume/{0}", volumeId);
                // Atoms are listed with a GET on the bare volume path; "readAtom" is only the
                // operation name passed to the client.
                NebulaAtomsListResponse response = _client.InvokeGet<NebulaAtomsListResponse>("readAtom", path);
                descriptions = response.AtomDescriptions;
            }
            catch (HeliumWebConnectFailureException)
            {
                result = AdapterStatus.Disconnected;
                descriptions = new AtomDescription[0];
            }
            catch (HeliumNotFoundException)
            {
                // A not-found volume is reported as Success with no atoms rather than as a
                // failure.
                result = AdapterStatus.Success;
                descriptions = new AtomDescription[0];
            }
            catch (Exception ex)
            {
                HeliumEventLog.Instance.Error(ex.ToString());
                result = AdapterStatus.OperationFailed;
                descriptions = new AtomDescription[0];
            }
            return result;
        }

        /// <summary>
        /// The server has no route that moves atoms between volumes.
        /// </summary>
        public AdapterStatus MoveAtoms(string srcVolumeId, string destVolumeId)
        {
            return AdapterStatus.NotSupported;
        }

        public AdapterStatus ReadAtom(string volumeId, string atomId, out byte[] atomData)
        {
            if (!_isConnected)
            {
                // Unlike the describe methods, a failure leaves the out buffer null rather than
                // empty.
                atomData = null;
                return AdapterStatus.Disconnected;
            }

            AdapterStatus result = AdapterStatus.Success;
            try
            {
                string path = string.Format("/volume/{0}/{1}", volumeId, atomId);
                // The reply body is returned as raw bytes without XML parsing. No not-found
                // exception is caught here, unlike in Describe.
                atomData = _client.InvokeBinaryGet(path);
            }
            catch (HeliumWebConnectFailureException)
            {
                result = AdapterStatus.Disconnected;
                atomData = null;
            }
            catch (Exception ex)
            {
                HeliumEventLog.Instance.Error(ex.ToString());
                result = AdapterStatus.OperationFailed;
                atomData = null;
            }
            return result;
        }

        public AdapterStatus WriteAtom(string volumeId, string atomId, byte[] atomData)
        {
            if (!_isConnected)
            {
                return AdapterStatus.Disconnected;
            }

            AdapterStatus result = AdapterStatus.Success;
            try
            {
                string path = string.Format("/volume/{0}/{1}", volumeId, atomId);
                // PUTs the bytes as the request body. The parsed status reply is not inspected, so
                // any reply that does not throw counts as Success.
                _client.InvokePut<NebulaStatusResponse>("writeAtom", path, atomData);
            }
            catch (HeliumWebConnectFailureException)
            {
                result = AdapterStatus.Disconnected;
            }
            catch (HeliumAccessDeniedException)
            {
                // An access-denied error from the client is reported as DeviceFull.
                result = AdapterStatus.DeviceFull;
            }
            catch (Exception ex)
            {
                HeliumEventLog.Instance.Error(ex.ToString());
                result = AdapterStatus.OperationFailed;
            }
            return result;
        }

        private void SetConnectedState(bool isConnected)
        {
            // The flag is set before the event fires, so handlers that call IsConnected on the
            // passed adapter see the new state.
            _isConnected = isConnected;
            _connectivityEvent.OnEvent(
                new Nordelin.Core.Engine.Storage.StoragePool.
                    AdapterConnectivityEventArgs(this));
        }

        private void GetClient()
        {
            // Replaces any earlier client. Connect is the only caller.
            _client = RestClient.Create(_adapterConfig.DeviceSettings[KEY_SERVER_URL]);
        }

        /// <summary>
        /// Logs the error and returns null instead of throwing if construction or Initialize
        /// throws, so callers must check the result for null.
        /// </summary>
        public static NebulaAdapter Create(AsyncEvent connectivityEvent, AdapterConfig adapterConfig)
        {
            NebulaAdapter result;
            try
            {
                result = new NebulaAdapter();
                result.Initialize(connectivityEvent, adapterConfig);
            }
            catch (Exception ex)
            {
                HeliumEventLog.Instance.Error(ex.ToString());
                result = null;
            }
            return result;
        }
    }
}
