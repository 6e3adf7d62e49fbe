/*
 * Holds the process-wide core settings in one instance backed by a settings database named
 * core-settings.db under a root folder. Load creates the folder and the database file when needed,
 * then the instance; Instance throws until Load has run. Each setting property reads its stored
 * string once, parses it with a fallback, and caches the result in a nullable field. Its setter
 * writes both the cache and the store. A static lookup tests file extensions against a fixed list.
 */
using System.Collections.Generic;
using System.IO;
using Nordelin.Core.Adapters;
using Nordelin.Core.Engine;
using Nordelin.Core.Util;

namespace Nordelin.Core.Config
{
	public class CoreSettings : AppSettings
	{
		#region Size Constants
		/// <summary>
		/// Block sizes are in bytes: 64 KiB (65536) is both the minimum and the default, and 4 MiB
		/// (4194304) is the maximum.
		/// </summary>
		public const int MinBlockSize = 64 * 1024;
		public const int DefaultBlockSize = MinBlockSize;
		public const int MaxBlockSize = 4 * 1024 * 1024;
		#endregion

		/// <summary>
		/// Only Load sets this, and a later Load replaces it.
		/// </summary>
		private static CoreSettings _instance;

		private string _defaultS3Endpoint;
		/// <summary>
		/// Null means the value has not yet been read from the store; the property fills it on its
		/// first get.
		/// </summary>
		private bool? _cacheFileDataOnRetrieval;
		private int? _updateStorageMinTier;

		private static readonly string[] mediaExt = new string[] { ".3g2", ".3gp", ".asf", ".asx", ".avi",
			".flv", ".mov", ".mp4", ".mpg", ".rm", ".rmvb", ".swf", ".vob", ".wmv",
			".wav", ".wma", ".mp3", ".aac", ".aif", ".mpa", ".iff", ".ra",
			".jpg", ".bmp", ".png", ".gif", ".tiff", ".tif",
			".pdf", ".djvu", ".djv", ".lit", ".chm" ,
			".rar", ".zip", ".7z",
			".exe", ".msi", ".drv", ".sys", ".dll", ".pdb", ".com"};

		/// <summary>
		/// IsMediaFile builds this lazily from mediaExt. It is volatile so a reader outside the
		/// lock sees the fully filled set.
		/// </summary>
		private static volatile HashSet<string> _mediaExtMap;
		private static readonly object _hashLock = new object();

		private CoreSettings( string databaseName, ProtectedMemoryWrapper keyBytes )
			: base( databaseName, keyBytes ) {}

		public static CoreSettings Instance
		{
			get
			{
				if( _instance == null ) throw new HeliumException( "Call LoadVolumeConfig first!" );
				return _instance;
			}
		}

		public static void Load( string rootPath )
		{
			Load( rootPath, null );
		}

		/// <summary>
		/// keyBytes is passed through to the base settings store; the one-argument overload passes
		/// null.
		/// </summary>
		public static void Load( string rootPath, ProtectedMemoryWrapper keyBytes )
		{
			FileUtil.SafeDirectoryCreate( rootPath );
			string filePath = Path.Combine( rootPath, "core-settings.db" );
			if( System.IO.File.Exists( filePath ) == false )
			{
				if( CreateConfigDbFile( filePath ) == false )
				{
					throw new HeliumException( "Unable to create config settings" );
				}
			}
			_instance = new CoreSettings( filePath, keyBytes );
		}

		public string DefaultS3Endpoint
		{
			get
			{
				if( _defaultS3Endpoint == null )
				{
					_defaultS3Endpoint = GetValueOrDefault( DEFAULT_GROUP, "DefaultS3Endpoint" );
				}
				return _defaultS3Endpoint;
			}
			set
			{
				_defaultS3Endpoint = value;
				SetValue( DEFAULT_GROUP, "DefaultS3Endpoint", value );
			}
		}

		public bool CacheFileDataOnRetrieval
		{
			get
			{
				if( _cacheFileDataOnRetrieval == null )
				{
					string value = GetValueOrDefault( DEFAULT_GROUP, "CacheFileDataOnRetrieval" );
					bool result;
					// A missing or unparsable value reads as false and is cached, so later gets
					// don't query the store again.
					if( bool.TryParse( value, out result ) == false ) result = false;
					_cacheFileDataOnRetrieval = result;
				}
				return _cacheFileDataOnRetrieval.Value;
			}
			set
			{
				_cacheFileDataOnRetrieval = value;
				SetValue( DEFAULT_GROUP, "CacheFileDataOnRetrieval", value.ToString() );
			}
		}

		public int UpdateStorageMinTier
		{
			get
			{
				if( _updateStorageMinTier == null )
				{
					string valueString = GetValueOrDefault( DEFAULT_GROUP, "SyncMinTier" );
					int value;
					// The value is stored under the key SyncMinTier and falls back to
					// StorageTier.Tier2 when it is missing or not an integer.
					if( int.TryParse( valueString, out value ) == false ) value = StorageTier.Tier2;
					_updateStorageMinTier = value;
				}
				return _updateStorageMinTier.Value;
			}
			set
			{
				_updateStorageMinTier = value;
				SetValue( DEFAULT_GROUP, "SyncMinTier", value.ToString() );
			}
		}

		public string NordelinWebsiteURL
		{
			get { return GetValueOrDefault( DEFAULT_GROUP, "NordelinWebsiteURL" ); }
		}

		public string NordelinServiceURI
		{
			get { return GetValueOrDefault( DEFAULT_GROUP, "NordelinServiceURI" ); }
		}

		public int WebRetryCount
		{
			get { return 3; }
		}

		public string WebUserAgent
		{
			get { return "Nordelin Client"; }
		}

		/// <summary>
		/// Matches ext against mediaExt without regard to case, so ext must include the leading
		/// dot: ".MP4" matches ".mp4", but "mp4" does not.
		/// </summary>
		public static bool IsMediaFile( string ext )
		{
			if( _mediaExtMap == null )
			{
				lock( _hashLock )
				{
					// This second check inside the lock keeps two first callers from both building
					// the set.
					if( _mediaExtMap == null )
					{
						HashSet<string> map = new HashSet<string>();
						foreach( string mext in mediaExt )
						{
							map.Add( mext.ToLowerInvariant() );
						}
						_mediaExtMap = map;
					}
				}
			}

			return _mediaExtMap.Contains( ext.ToLowerInvariant() );
		}
	}
}
