/*
 * Reads and writes a volume's configuration in a per-volume SQLite settings file. Create builds
 * the file and its tables. SaveConfig and Serialize then store the scalar volume values through
 * the inherited settings calls and replace the adapters table inside a transaction.
 * LoadVolumeConfig reads the same keys back, decrypts each adapter's config column, resolves its
 * type name to a System.Type and builds a VolumeConfig. Adapter settings dictionaries are stored
 * as Base64 text of a BinaryFormatter stream and read back through a binder that limits which
 * types may appear.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Nordelin.Core.Config.Models;
using Nordelin.Core.EventLog;
using Nordelin.Core.SQLite;

namespace Nordelin.Core.Config
{
	public class HeliumFile : AppSettings
	{
		private HeliumFile( string databaseName ) :
			base( databaseName, null )
		{
		}

		/// <summary>
		/// Writes to volumeConfig.HeliumFilePath, which must already exist, because Serialize
		/// rejects a missing file.
		/// </summary>
		public static void SaveConfig( VolumeConfig volumeConfig )
		{
			HeliumFile.Serialize( volumeConfig.HeliumFilePath, volumeConfig );
		}

		public static VolumeConfig LoadVolumeConfig( string configFilePath )
		{
			if( string.IsNullOrEmpty( configFilePath ) ) throw new System.ArgumentNullException( "configFilePath" );
			// A missing file is logged as a warning and returns null rather than throwing, so
			// callers must check for null.
			if( System.IO.File.Exists( configFilePath ) == false )
			{
				HeliumEventLog.Instance.Warning( "File does not exist! " + configFilePath );
				return null;
			}

			HeliumFile configDb = new HeliumFile( configFilePath );
			string volumeId = configDb.GetValue( DEFAULT_GROUP, "volumeId" );
			string volumeName = configDb.GetValue( DEFAULT_GROUP, "volumeName" );
			string currentRevisionOID = configDb.GetValue( DEFAULT_GROUP, "currentRevisionOID" );
			// compressionEnabled reads as false when it is missing or unparsable.
			bool compressionEnabled = GetBooleanValue( configDb, DEFAULT_GROUP, "compressionEnabled" );

			// Load the adapters
			List<AdapterConfig> adapters = new List<AdapterConfig>();
			SQLiteBase db = configDb.GetReadOnlyDb();
			System.IntPtr listAdaptersPTR = db.PrepareStatement( "select * from adapters" );
			DataTable listAdapters = SQLiteBase.ExecuteQueryPreparedStatement( listAdaptersPTR );
			if( listAdapters != null )
			{
				foreach( DataRow row in listAdapters.Rows )
				{
					// SQLite integers come back as long, so each is unboxed as long before being
					// narrowed to int.
					int adapterId = ( int )( ( long )row[ "adapter_id" ] );
					string adapterName = ( string )row[ "adapter_name" ];
					string typeName = ( string )row[ "adapter_type" ];
					Dictionary<string, string> adapterConfig =
						HeliumFile.deserializeDictionary( configDb.Decrypt( ( string )row[ "adapter_config" ] ) );
					int adapterTier = ( int )( ( long )row[ "adapter_tier" ] );

					// An adapter whose type can't be resolved is logged and skipped, so the
					// returned list can be shorter than the table.
					System.Type adapterType = GetAdapterType( typeName );
					if( adapterType == null )
					{
						HeliumEventLog.Instance.Error( "failed to parse type: " + typeName );
						continue;
					}

					adapters.Add( new AdapterConfig( adapterId, adapterName, adapterType, adapterConfig, adapterTier ) );
				}
			}

			// volumeId is passed on as read, while a null or empty name or revision becomes
			// string.Empty.
			return new VolumeConfig(
				configFilePath,
				volumeId,
				string.IsNullOrEmpty( volumeName ) ? string.Empty : volumeName,
				string.IsNullOrEmpty( currentRevisionOID ) ? string.Empty : currentRevisionOID,
				adapters,
				compressionEnabled );
		}

		/// <summary>
		/// Resolves a type name in three steps: Type.GetType, then each loaded assembly, then
		/// loading an assembly named by a dot-separated prefix of the name. Returns null when all
		/// three fail.
		/// </summary>
		private static System.Type GetAdapterType( string typeId )
		{
			System.Type type = null;
			// Get the type using the typeName
			try
			{
				type = System.Type.GetType( typeId );
				if( type == null )
				{
					// If the type is not found in the current context,
					// look through all loaded assemblies
					var assemblies = System.AppDomain.CurrentDomain.GetAssemblies();
					foreach( var assembly in assemblies )
					{
						type = assembly.GetType( typeId );
						if( type != null )
							break;
					}
				}
			} catch( System.Exception )
			{
				// An exception in the first two steps ends the search with null, and the
				// assembly-loading step is not attempted.
				HeliumEventLog.Instance.Error( "failed to parse type: " + typeId );
				return null;
			}

			// If type is still null, try loading files
			if( type == null )
			{

				// Splits at the . to get the class path
				string[] classPathArray = typeId.Split( '.' );
				System.Reflection.Assembly assembly = null;
				try
				{
					// This makes a loop that progressively builds a class path, trying to match each sub-string
					string tryLoadname = null;
					// Tries ever longer prefixes and stops at the first one that loads: for
					// "A.B.C" it tries the assemblies "A", "A.B", then "A.B.C". On the first pass
					// tryLoadname is null and i is 0, so the inner loop adds nothing.
					for( int i = 0; i < classPathArray.Length; i++ )
					{
						// Appends the class path to the name
						if( string.IsNullOrEmpty( tryLoadname ) )
						{
							tryLoadname = classPathArray[ 0 ];
							for( int j = 1; j <= i; j++ )
							{
								tryLoadname = tryLoadname + "." + classPathArray[ j ];
							}
						} else
						{
							tryLoadname = tryLoadname + "." + classPathArray[ i ];
						}

						// Trys to load the assembly
						try
						{
							// A failed load is swallowed so that the next, longer prefix is tried.
							assembly = System.AppDomain.CurrentDomain.Load( new System.Reflection.AssemblyName( tryLoadname ) );
							break;
						} catch( System.Exception )
						{
						}
					}
				} catch( System.Exception )
				{
					assembly = null;
				}

				// If the assembly is not null, it tries to get the type again
				if( assembly != null )
				{
					// Only the first assembly that loaded is searched; if it lacks the type, null
					// is returned.
					type = assembly.GetType( typeId );
				}
			}
			return type;
		}

		private static bool GetBooleanValue( HeliumFile configDb, string groupId, string settingName )
		{
			string value = configDb.GetValueOrDefault( groupId, settingName );
			bool result;
			if( bool.TryParse( value, out result ) == false ) result = false;
			return result;
		}

		public static void Serialize( string configFilePath, VolumeConfig volumeConfig )
		{
			if( string.IsNullOrEmpty( configFilePath ) ) throw new System.ArgumentNullException( "configFilePath" );
			if( File.Exists( configFilePath ) == false ) throw new System.ArgumentException( "File does not exist!", "configFilePath" );
			if( volumeConfig == null ) throw new System.ArgumentNullException( "volumeConfig" );

			HeliumFile configDb = new HeliumFile( configFilePath );

			// Write the basic configs
			configDb.SetValue( DEFAULT_GROUP, "volumeId", volumeConfig.VolumeId );
			// These scalar writes happen before the transaction begins, so a rollback of the
			// adapter writes leaves them in place.
			configDb.SetValue( DEFAULT_GROUP, "volumeName", volumeConfig.VolumeName );
			configDb.SetValue( DEFAULT_GROUP, "currentRevisionOID", volumeConfig.CurrentRevisionOID );
			configDb.SetValue( DEFAULT_GROUP, "compressionEnabled", volumeConfig.CompressionEnabled.ToString() );

			// Write the adapters
			SQLiteBase db = configDb.BeginTransaction();
			try
			{
				// Adapters are replaced as a whole: all rows are deleted and each adapter is
				// inserted, so the table ends up matching volumeConfig.Adapters.
				db.ExecuteNonQuery( "delete from adapters" );
				// The placeholders follow the adapters table's column order from Create: id, name,
				// type, config, tier.
				System.IntPtr insertStatementPTR = db.PrepareStatement( "insert into adapters values (?,?,?,?,?)" );
				foreach( AdapterConfig adapter in volumeConfig.Adapters )
				{
					SQLiteBase.BindInteger( insertStatementPTR, 1, adapter.Id );
					SQLiteBase.BindText( insertStatementPTR, 2, adapter.Name );
					SQLiteBase.BindText( insertStatementPTR, 3, adapter.TypeId );
					SQLiteBase.BindText( insertStatementPTR, 4, configDb.Encrypt( serializeDictionary( adapter.DeviceSettings ) ) );
					SQLiteBase.BindInteger( insertStatementPTR, 5, adapter.Tier );
					db.ExecuteNonQueryPreparedStatement( insertStatementPTR );
					// Resetting lets the same prepared statement be bound again for the next
					// adapter.
					SQLiteBase.ResetPreparedStatement( insertStatementPTR );
				}
				configDb.EndTransaction( db );
			} catch( System.Exception )
			{
				// Any failure undoes the delete and the inserts, then rethrows to the caller.
				configDb.RollbackTransaction( db );
				throw;
			}
		}

		private static string serializeDictionary( Dictionary<string, string> map )
		{
			string returnString;
			using( MemoryStream ms = new MemoryStream() )
			{
				BinaryFormatter bf = new BinaryFormatter();
				bf.Serialize( ms, map );
				// Base64 turns the binary stream into text for Encrypt and the TEXT column.
				returnString = System.Convert.ToBase64String( ms.ToArray() );
			}
			return returnString;
		}

		private static Dictionary<string, string> deserializeDictionary( string map )
		{
			Dictionary<string, string> returnMap;
			byte[] mapData = System.Convert.FromBase64String( map );
			using( MemoryStream stream = new MemoryStream( mapData ) )
			{
				BinaryFormatter bf = new BinaryFormatter();
				// The binder is set before Deserialize so that every type name in the stream
				// passes through BindToType.
				bf.Binder = new DictionaryBinder();
				returnMap = ( bf.Deserialize( stream ) as Dictionary<string, string> );
				// Any other object graph that gets past the binder still fails here with
				// ArgumentException.
				if( returnMap == null ) throw new System.ArgumentException( "map input is not a Dictionary" );
			}

			return returnMap;
		}

		private sealed class DictionaryBinder : SerializationBinder
		{
			public override System.Type BindToType( string assemblyName, string typeName )
			{
				System.Type type = System.Type.GetType( typeName + ", " + assemblyName, false );
				// An unknown or disallowed type throws SerializationException, which aborts the
				// whole read.
				if( type == null || IsAllowedType( type ) == false ) throw new SerializationException( "Unexpected type in settings: " + typeName );
				return type;
			}

			/// <summary>
			/// Allows string and System.Collections.Generic types from the core library, and checks
			/// array element types and generic arguments recursively. For example,
			/// Dictionary&lt;string, string&gt; passes because its definition and both of its
			/// arguments qualify.
			/// </summary>
			private static bool IsAllowedType( System.Type type )
			{
				if( type.IsArray ) return IsAllowedType( type.GetElementType() );
				if( type.Assembly != typeof( object ).Assembly ) return false;
				if( type != typeof( string ) && type.Namespace != "System.Collections.Generic" ) return false;
				return type.IsGenericType == false || type.GetGenericArguments().All( IsAllowedType );
			}
		}

		public static void Create( string heliumFile, VolumeConfig volumeConfig )
		{
			// Creates the file at heliumFile, but SaveConfig writes to
			// volumeConfig.HeliumFilePath, so the two must name the same file.
			if( HeliumFile.Create( heliumFile ) == false ) throw new Nordelin.Core.Engine.HeliumException( "Unable to create volume file: " + heliumFile );
			HeliumFile.SaveConfig( volumeConfig );
		}

		public static VolumeConfig Create( string heliumFile, string volumeId, string volumeName, string revisionOID, List<AdapterConfig> adapters )
		{
			// Compression starts out disabled for a new volume.
			VolumeConfig volumeConfig = new VolumeConfig( heliumFile, volumeId, volumeName, revisionOID, adapters, false );
			HeliumFile.Create( heliumFile, volumeConfig );
			return volumeConfig;
		}

		/// <summary>
		/// Returns false instead of throwing when the base file can't be created or any table
		/// statement fails.
		/// </summary>
		public static bool Create( string heliumFileName )
		{
			try
			{
				if( CreateConfigDbFile( heliumFileName ) == false ) return false;

				// Each table is created over its own connection, opened and disposed in turn.
				using( SQLiteBase databaseDb = new SQLiteBase( heliumFileName ) )
				{
					// Every primary key uses ON CONFLICT REPLACE, so inserting an existing key
					// overwrites the old row instead of failing.
					databaseDb.ExecuteNonQuery( "CREATE TABLE fs_cache (parent_id CHAR(64), object_id CHAR(64), name TEXT, node_type INTEGER, local_state INTEGER, cloud_health INTEGER, last_write_time INTEGER, PRIMARY KEY(parent_id, object_id) ON CONFLICT REPLACE)" );
				}
				using( SQLiteBase databaseDb = new SQLiteBase( heliumFileName ) )
				{
					databaseDb.ExecuteNonQuery( "CREATE TABLE volumes (id TEXT, setting_key TEXT, setting_value TEXT, PRIMARY KEY(id,setting_key) ON CONFLICT REPLACE)" );
				}
				using( SQLiteBase databaseDb = new SQLiteBase( heliumFileName ) )
				{
					databaseDb.ExecuteNonQuery( "CREATE TABLE volumes_atoms (volume_id TEXT, atom_id TEXT, PRIMARY KEY(volume_id, atom_id) ON CONFLICT REPLACE)" );
				}
				using( SQLiteBase databaseDb = new SQLiteBase( heliumFileName ) )
				{
					databaseDb.ExecuteNonQuery( "CREATE TABLE atoms (atom_id TEXT, data BLOB NOT NULL, PRIMARY KEY(atom_id) ON CONFLICT REPLACE)" );
				}
				using( SQLiteBase databaseDb = new SQLiteBase( heliumFileName ) )
				{
					databaseDb.ExecuteNonQuery( "CREATE TABLE adapters (adapter_id INTEGER, adapter_name TEXT, adapter_type TEXT, adapter_config TEXT, adapter_tier INTEGER, PRIMARY KEY(adapter_id) ON CONFLICT REPLACE)" );
				}
				using( SQLiteBase databaseDb = new SQLiteBase( heliumFileName ) )
				{
					databaseDb.ExecuteNonQuery( "CREATE TABLE atom_map (adapter_id INTEGER, atom_id TEXT, tier INTEGER, PRIMARY KEY(adapter_id, atom_id) ON CONFLICT REPLACE)" );
					// This index serves lookups by atom alone, since the primary key begins with
					// adapter_id.
					databaseDb.ExecuteNonQuery( "CREATE INDEX IDX_ATOM_MAP_ATOM_ID_INDEX ON atom_map(atom_id);" );
				}

			} catch( System.Exception )
			{
                return false;
			}
			return true;
		}
	}
}
