/*
 * Keeps the app's settings and a list of volume file paths in a SQLite database named
 * nordelin-settings.db under a given root folder. Load must run before Instance is read; it
 * creates the folder and, for a new database file, the config database and the volume_info table,
 * then stores the singleton. Folder properties fall back to defaults under the user's folders and
 * create the directory on every read. LoadVolumeConfigs turns stored paths into configs, while
 * AddVolumeConfig and SaveVolumeConfigs rewrite the whole table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Nordelin.Core.Config.Models;
using Nordelin.Core.EventLog;
using Nordelin.Core.SQLite;
using Nordelin.Core.Util;

namespace Nordelin.Core.Config
{
    public class NordelinAppSettings : AppSettings
    {
		private const string APP_NAME = "Nordelin";
		
        private const string SHOW_STORAGE_PANEL = "ShowStoragePanel";
        private const string VOLUMES_FOLDER_PATH = "VolumesFolderPath";
		private const string APP_FOLDER_PATH = "appFolderPath";

        private static NordelinAppSettings _instance;
        /// <summary>
        /// Parsed value of ShowStoragePanel; null until the first get or set.
        /// </summary>
        private bool? _showStoragePanel;

        private NordelinAppSettings(string databaseName, ProtectedMemoryWrapper keyBytes)
            : base(databaseName, keyBytes)
        {            
        }


        public static NordelinAppSettings Instance
        {
            get
            {
                if (_instance == null)
                {
                    // Thrown on every read until Load has run once.
                    throw new Engine.HeliumException("Call LoadVolumeConfig first!");
                }
                return _instance;
            }
        }

        public static void Load (string rootPath)
        {
            Load (rootPath, null);
        }

        /// <summary>
        /// Each call builds a new object and replaces _instance; references taken earlier keep the
        /// old one.
        /// </summary>
        public static void Load (string rootPath, ProtectedMemoryWrapper keyBytes)
        {
            FileUtil.SafeDirectoryCreate (rootPath);

            string databaseName = Path.Combine(rootPath, "nordelin-settings.db");

            // An existing file is opened as it is, so the table is only created along with a new
            // database.
            if (!File.Exists(databaseName)) {

				if (!AppSettings.CreateConfigDbFile(databaseName)) {
					throw new Engine.HeliumException ("Unable to create config settings");
				}

				if (!CreateVolumeTable (databaseName)) {
					throw new Engine.HeliumException ("Unable to create config settings");
				}
            }
				
			_instance = new NordelinAppSettings (databaseName, keyBytes);
        }
				
		private static bool CreateVolumeTable (string configFileName)
		{
			try
			{
				using (var configDB = new SQLiteBase(configFileName)) {

					// ON CONFLICT REPLACE makes a repeated path overwrite its earlier row, so each
					// path is stored once.
					configDB.ExecuteNonQuery("CREATE TABLE volume_info (helium_file_path TEXT, PRIMARY KEY(helium_file_path) ON CONFLICT REPLACE)");
				}

				return true;
			}
			catch (Exception)
			{
				// Any exception becomes false, which Load turns into its own exception.
				return false;
			}
		}


        public bool ShowStoragePanel {

            get {

                // The stored text is parsed only once; later reads return the cached value.
                if (!_showStoragePanel.HasValue) {

                    string val = GetValueOrDefault (DEFAULT_GROUP, NordelinAppSettings.SHOW_STORAGE_PANEL);
                    bool shouldShowStoragePanel;

                    // Text that is missing or not a boolean, such as "yes", gives false. TryParse
                    // ignores case, so the "True" or "False" written by the setter reads back
                    // correctly.
                    if (!Boolean.TryParse (val, out shouldShowStoragePanel)) {
                        shouldShowStoragePanel = false;
                    }

                    _showStoragePanel = shouldShowStoragePanel;
                }

                return _showStoragePanel.Value;
            }

            set {
                // The cache is updated before the write, so reads see the new value at once.
                _showStoragePanel = value;
                SetValue (DEFAULT_GROUP, NordelinAppSettings.SHOW_STORAGE_PANEL, value.ToString());
            }
        }

        public string VolumesFolderRootPath
        {
            get {
				string folder = GetValue (DEFAULT_GROUP, VOLUMES_FOLDER_PATH);

				if (String.IsNullOrEmpty (folder)) {
					// With nothing stored, the path is the Personal folder plus "Volumes".
					folder = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.Personal), "Volumes");
				}

				// Creating the directory here means the returned path exists on disk.
				FileUtil.SafeDirectoryCreate (folder);

				return folder;
            }

            set {
                SetValue (DEFAULT_GROUP, VOLUMES_FOLDER_PATH, value);
            }
        }


        public string DefaultLocalStorageFolder
        {
            get {
                // Only the parent folder is created on read; the Storage folder itself is not.
                return Path.Combine (AppDataFolderRootPath, "Storage");
            }
        }

		private string AppDataFolderRootPath
		{
			get {

				string folder = GetValue (DEFAULT_GROUP, APP_FOLDER_PATH);

				if (String.IsNullOrEmpty (folder)) {
					// With nothing stored, the path is the ApplicationData folder plus "Nordelin".
					folder = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.ApplicationData), APP_NAME);
				}

				FileUtil.SafeDirectoryCreate (folder);

				return folder;
			}

			set {
				SetValue (DEFAULT_GROUP, APP_FOLDER_PATH, value);
			}
		}



        public List<VolumeConfig> LoadVolumeConfigs ()
        {
            var ret = new List<VolumeConfig> ();

            var db = GetReadOnlyDb ();
            IntPtr stmt = db.PrepareStatement ("select * from volume_info");
            
            DataTable results = SQLiteBase.ExecuteQueryPreparedStatement (stmt);

            // A null result gives an empty list.
            if (results == null) {
                return ret;
            }

            foreach (DataRow dr in results.Rows) {
                VolumeConfig config;

                // A path whose load throws is logged and skipped, as is one that loads as null.
                try {
                    config = HeliumFile.LoadVolumeConfig ((string)dr ["helium_file_path"]);
                } catch (Exception) {
                    HeliumEventLog.Instance.Error ("failed to load volume config: " + (string)dr ["helium_file_path"]);
                    config = null;
                }

                if (config != null) {
                    ret.Add (config);
                }
            }

            return ret;            
        }


        public VolumeConfig AddVolumeConfig (string heliumFilePath)
        {
            VolumeConfig config = HeliumFile.LoadVolumeConfig (heliumFilePath);

            // A path that loads as null is not saved.
            if (config == null) {
                return null;
            }

            // Paths that failed to load are missing from this list, so the rewrite removes their
            // rows from the table.
            var configs = LoadVolumeConfigs ();
            configs.Add (config);
            SaveVolumeConfigs (configs);

			return config; 
        }

        public void SaveVolumeConfigs (List<VolumeConfig> volumeConfigs)
        {
            // The list replaces the stored one, so removed volumes leave the library. All rows
            // share one transaction: any failure rolls back every row of the batch and rethrows.
            var db = BeginTransaction ();

            try {
                // Every row is deleted first, so the table ends up holding exactly the rows in the
                // list.
                db.ExecuteNonQuery ("delete from volume_info");
                IntPtr insertStmt = db.PrepareStatement ("insert into volume_info (helium_file_path) values (?)");

                foreach (var c in volumeConfigs) {
                    SQLiteBase.BindText (insertStmt, 1, c.HeliumFilePath);
                    db.ExecuteNonQueryPreparedStatement (insertStmt);
                    // Resetting lets the same statement be bound again for the next row.
                    SQLiteBase.ResetPreparedStatement (insertStmt);
                }

                EndTransaction (db);
            } catch (Exception) {
                RollbackTransaction (db);
                throw;
            }
        }
	}
}
