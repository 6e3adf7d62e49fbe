using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Amazon.Runtime;
using Amazon.S3.Model;
using Amazon.S3.Util;
using Nordelin.Core.Adapters;
using Nordelin.Core.Adapters.Models;
using Nordelin.Core.Config;
using Nordelin.Core.Config.Models;
using static Nordelin.Core.Engine.Storage.StoragePool;
using Nordelin.Core.EventLog;
using Nordelin.Core.Util;

namespace Amazon.S3
{
	/// <summary>
	/// Keeps atoms as objects of one bucket per access id, keyed "volumeId/atomId".
	/// </summary>
	public class S3Adapter : INordelinAdapter
	{
		public const string KEY_ACCESS_ID = "access_id";
		public const string KEY_ACCESS_SECRET = "access_secret";
		public const string KEY_ENDPOINT_REGION = "endpoint_region";
		public const string KEY_DATA_RELIABILITY = "data_reliability";

		// Indexed by LocationEnum.
		private static readonly RegionEndpoint[] Regions =
			{ RegionEndpoint.USEast1, RegionEndpoint.USWest1, RegionEndpoint.APSoutheast1, RegionEndpoint.EUWest1 };

		private AmazonS3Client _client;
		private string _bucketName;
		private S3StorageClass _storageClass;
		private volatile bool _isConnected;
		private AsyncEvent _adapterConnectivityEvent;
		private AdapterConfig _adapterConfig;

		public void Initialize(AsyncEvent connectivityEvent, AdapterConfig adapterConfig)
		{
			if (adapterConfig.Tier < StorageTier.Tier1)
				throw new ArgumentException("tier cannot be less than 1");

			var settings = adapterConfig.DeviceSettings;
			if (!settings.ContainsKey(KEY_ACCESS_ID) || !settings.ContainsKey(KEY_ACCESS_SECRET))
				throw new ArgumentException("missing KEY_ACCESS_ID or KEY_ACCESS_SECRET in device settings");

			_adapterConnectivityEvent = connectivityEvent;
			_adapterConfig = adapterConfig;

			// A set DefaultS3Endpoint replaces the region with that service URL, addressed path-style.
			var s3Config = new AmazonS3Config();
			var endpoint = CoreSettings.Instance.DefaultS3Endpoint;
			if (!string.IsNullOrEmpty(endpoint))
			{
				s3Config.ServiceURL = endpoint;
				s3Config.ForcePathStyle = true;
			}
			else
			{
				string region;
				settings.TryGetValue(KEY_ENDPOINT_REGION, out region);
				s3Config.RegionEndpoint = Regions[(int)(string.IsNullOrEmpty(region)
					? LocationEnum.USStandard
					: (LocationEnum)Enum.Parse(typeof(LocationEnum), region))];
			}

			_client = new AmazonS3Client(new BasicAWSCredentials(settings[KEY_ACCESS_ID], settings[KEY_ACCESS_SECRET]), s3Config);

			// Bucket names are global and lower case; a hash keeps the name stable per account
			// without publishing the access id.
			_bucketName = "nordelin-" + CryptoUtil.ComputeHashAsHexString(Encoding.UTF8.GetBytes(settings[KEY_ACCESS_ID]))
				.Substring(0, 40).ToLowerInvariant();

			string reliability;
			settings.TryGetValue(KEY_DATA_RELIABILITY, out reliability);
			_storageClass = string.IsNullOrEmpty(reliability) ? S3StorageClass.Standard : S3StorageClass.FindValue(reliability);
		}

		public int GetTier()
		{
			return _adapterConfig.Tier;
		}

		public bool IsConnected()
		{
			return _isConnected;
		}

		/// <summary>
		/// Connected once the bucket exists, creating it when missing; bad credentials or an
		/// unreachable endpoint leave the adapter disconnected.
		/// </summary>
		public AdapterStatus Connect()
		{
			try
			{
				if (!AmazonS3Util.DoesS3BucketExistV2(_client, _bucketName))
					_client.PutBucket(new PutBucketRequest { BucketName = _bucketName, UseClientRegion = true });

				SetConnectedState(true);
				return AdapterStatus.Success;
			}
			catch (Exception ex)
			{
				HeliumEventLog.Instance.Error(ex.ToString());
				SetConnectedState(false);
				return AdapterStatus.Disconnected;
			}
		}

		public AdapterStatus Disconnect()
		{
			SetConnectedState(false);
			return AdapterStatus.Success;
		}

		/// <summary>
		/// S3 deletes are idempotent, so removing a missing atom is still Success.
		/// </summary>
		public AdapterStatus RemoveAtom(string volumeId, string atomId)
		{
			if (!_isConnected)
				return AdapterStatus.Disconnected;

			try
			{
				_client.DeleteObject(_bucketName, GetAtomKey(volumeId, atomId));
				return AdapterStatus.Success;
			}
			catch (Exception ex)
			{
				return Failed(ex);
			}
		}

		public Dictionary<string, string> DescribeAdapter()
		{
			return new Dictionary<string, string> { { "Access id", _adapterConfig.DeviceSettings[KEY_ACCESS_ID] }, { "Bucket", _bucketName } };
		}

		public AdapterConfig GetConfig()
		{
			return _adapterConfig;
		}

		/// <summary>
		/// Deletes every object of the volume; a volume without objects gives Success.
		/// </summary>
		public AdapterStatus DestroyVolume(string volumeId)
		{
			if (!_isConnected)
				return AdapterStatus.Disconnected;

			try
			{
				// Each listed page holds at most 1000 keys, the most one DeleteObjects call takes.
				foreach (var page in ListPages(GetVolumePrefix(volumeId), null).Where(p => p.S3Objects.Count > 0))
				{
					_client.DeleteObjects(new DeleteObjectsRequest
					{
						BucketName = _bucketName,
						Objects = page.S3Objects.Select(o => new KeyVersion { Key = o.Key }).ToList()
					});
				}
				return AdapterStatus.Success;
			}
			catch (Exception ex)
			{
				return Failed(ex);
			}
		}

		/// <summary>
		/// Volumes are the key prefixes of the bucket, so a volume with no atoms is not listed.
		/// </summary>
		public AdapterStatus DescribeVolumes(out string[] volumeIds)
		{
			if (!_isConnected)
			{
				volumeIds = new string[0];
				return AdapterStatus.Disconnected;
			}

			try
			{
				volumeIds = ListPages(null, "/").SelectMany(p => p.CommonPrefixes).Select(p => p.TrimEnd('/')).ToArray();
				return AdapterStatus.Success;
			}
			catch (Exception ex)
			{
				volumeIds = null;
				return Failed(ex);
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
				var prefix = GetVolumePrefix(volumeId);
				descriptions = ListPages(prefix, null).SelectMany(p => p.S3Objects)
					.Select(o => new AtomDescription(o.Key.Substring(prefix.Length))).ToArray();
				return AdapterStatus.Success;
			}
			catch (Exception ex)
			{
				descriptions = new AtomDescription[0];
				return Failed(ex);
			}
		}

		public AdapterStatus ReadAtom(string volumeId, string atomId, out byte[] atomData)
		{
			atomData = null;
			if (!_isConnected)
				return AdapterStatus.Disconnected;

			try
			{
				using (var response = _client.GetObject(_bucketName, GetAtomKey(volumeId, atomId)))
				using (var data = new MemoryStream())
				{
					response.ResponseStream.CopyTo(data);
					atomData = data.ToArray();
					return AdapterStatus.Success;
				}
			}
			catch (Exception ex)
			{
				return Failed(ex);
			}
		}

		public AdapterStatus WriteAtom(string volumeId, string atomId, byte[] atomData)
		{
			if (!_isConnected)
				return AdapterStatus.Disconnected;

			try
			{
				_client.PutObject(new PutObjectRequest
				{
					BucketName = _bucketName,
					Key = GetAtomKey(volumeId, atomId),
					InputStream = new MemoryStream(atomData),
					StorageClass = _storageClass
				});
				return AdapterStatus.Success;
			}
			catch (Exception ex)
			{
				return Failed(ex);
			}
		}

		public AdapterStatus MoveAtoms(string srcVolumeId, string destVolumeId)
		{
			return AdapterStatus.NotSupported;
		}

		private void SetConnectedState(bool isConnected)
		{
			_isConnected = isConnected;
			_adapterConnectivityEvent.OnEvent(new AdapterConnectivityEventArgs(this));
		}

		/// <summary>
		/// Any failure during setup, such as a bad tier, missing credentials or an unknown region,
		/// is logged and gives null instead of throwing.
		/// </summary>
		public static S3Adapter Create(AsyncEvent connectivityEvent, AdapterConfig adapterConfig)
		{
			try
			{
				var s3Adapter = new S3Adapter();
				s3Adapter.Initialize(connectivityEvent, adapterConfig);
				return s3Adapter;
			}
			catch (Exception ex)
			{
				HeliumEventLog.Instance.Error(ex.ToString());
				return null;
			}
		}

		/// <summary>
		/// A 404 from S3 (such as a missing atom) gives NotFound and a 403 AccessDenied; anything
		/// else is logged and gives OperationFailed.
		/// </summary>
		private static AdapterStatus Failed(Exception ex)
		{
			var s3Exception = ex as AmazonS3Exception;
			if (s3Exception != null && s3Exception.StatusCode == HttpStatusCode.NotFound)
				return AdapterStatus.NotFound;
			if (s3Exception != null && s3Exception.StatusCode == HttpStatusCode.Forbidden)
				return AdapterStatus.AccessDenied;

			HeliumEventLog.Instance.Error(ex.ToString());
			return AdapterStatus.OperationFailed;
		}

		/// <summary>
		/// Pages through the bucket's listing, fetching each page only when the previous one has
		/// been consumed.
		/// </summary>
		private IEnumerable<ListObjectsV2Response> ListPages(string prefix, string delimiter)
		{
			var request = new ListObjectsV2Request { BucketName = _bucketName, Prefix = prefix, Delimiter = delimiter };
			ListObjectsV2Response response;

			do
			{
				response = _client.ListObjectsV2(request);
				yield return response;
				request.ContinuationToken = response.NextContinuationToken;
			} while (response.IsTruncated);
		}

		private static string GetVolumePrefix(string volumeId)
		{
			return volumeId + "/";
		}

		private static string GetAtomKey(string volumeId, string atomId)
		{
			return GetVolumePrefix(volumeId) + atomId;
		}
	}
}
