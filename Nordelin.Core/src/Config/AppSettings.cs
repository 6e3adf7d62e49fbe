/*
 * Keeps string settings in a SQLite table keyed by group and key, and protects each value with
 * Windows DPAPI for the current user according to its group. Group "e" values use a random 16-byte
 * app key as extra entropy, and group "p" values use the optional key bytes as entropy; any other
 * group is stored as given. The app key itself is kept in group "p", so every Encrypt or Decrypt
 * call first reads it back and decrypts it through that path. Reads go through a read-only pooled
 * connection, while each write runs in its own transaction.
 */
using System;
using System.Configuration;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using Nordelin.Core.SQLite;
using Nordelin.Core.Util;
using System.IO;

namespace Nordelin.Core.Config
{
    public class AppSettings
    {
        /// <summary>
        /// The group id is part of the primary key, so the same setting key can exist once in each
        /// group, each copy with its own protection.
        /// </summary>
        protected const string DEFAULT_GROUP = "a";
        protected const string ENCRYPTED_GROUP = "e";
        protected const string PASSWORD_GROUP = "p";
        protected readonly string _databaseName;

        protected AppSettings(string databaseName) : this(databaseName, null)
        {
        }

        /// <summary>
        /// Reading AppMachineKey here queries the settings table; when no key is stored yet, 16
        /// random bytes are generated and saved through the "p" group.
        /// </summary>
        protected AppSettings(string databaseName, ProtectedMemoryWrapper keyBytes)
        {
            _databaseName = databaseName;
            // Set before the app key is made, so a new key is stored with the password's entropy.
            KeyBytes = keyBytes;

            // generate a random app key
            if (AppMachineKey == null)
                AppMachineKey = CryptoUtil.CryptGenRandom(16);
        }

        /// <summary>
        /// Optional entropy for the "p" group; when it is null, those values are protected by DPAPI
        /// without extra entropy.
        /// </summary>
        protected ProtectedMemoryWrapper KeyBytes { get; set; }

        #region Accessors
        private byte[] AppMachineKey
        {
            get
            {
                // Goes through GetValue, so the stored text is first decrypted with the password
                // entropy and only then Base64-decoded into bytes.
                var cooked = GetValue(PASSWORD_GROUP, "apk");
                return string.IsNullOrEmpty(cooked) ? null : Convert.FromBase64String(cooked);
            }
            set
            {
                // A null key is saved as an empty string, and the getter then reports that as null
                // again.
                var cooked = value == null ? string.Empty : Convert.ToBase64String(value);
                SetValue(PASSWORD_GROUP, "apk", cooked);
            }
        }
        #endregion


        #region Methods
        // Database helper functions
        protected SQLiteBase GetReadOnlyDb()
        {
            return DatabaseConnectionPool.GetConnection(_databaseName, true);
        }

        /// <summary>
        /// Opens a writable pooled connection and starts a transaction on it; the caller must
        /// finish with EndTransaction or RollbackTransaction on the same object.
        /// </summary>
        protected SQLiteBase BeginTransaction()
        {
            var db = DatabaseConnectionPool.GetConnection(_databaseName);
            db.BeginTransaction();
            return db;
        }

        protected void EndTransaction(SQLiteBase db)
        {
            db.EndTransaction();
        }

        protected void RollbackTransaction(SQLiteBase db)
        {
            db.RollbackTransaction();
        }

        private static string GetSettingValue(DataRow row)
        {
            return (string)row["setting_value"];
        }

        /// <summary>
        /// An existing file is deleted first; otherwise its parent folder is created. The ON
        /// CONFLICT REPLACE primary key makes a second insert for the same group and key overwrite
        /// the row, which is what lets _SetValue use a plain insert. Any exception becomes false.
        /// </summary>
        protected static bool CreateConfigDbFile(string configFileName)
        {
            try
            {
                if (File.Exists(configFileName))
                    File.Delete(configFileName);
                else
                    Directory.CreateDirectory(Path.GetDirectoryName(configFileName));
                using (var configDb = new SQLiteBase(configFileName))
                {
                    configDb.ExecuteNonQuery(
                        "CREATE TABLE settings (group_id TEXT, setting_key TEXT, setting_value TEXT, PRIMARY KEY(group_id, setting_key) ON CONFLICT REPLACE)");
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A null value for the "e" or "p" group throws ArgumentNullException from
        /// Encoding.UTF8.GetBytes before anything is written.
        /// </summary>
        public void SetValue(string groupId, string settingKey, string settingValue)
        {
            switch (groupId)
            {
                case ENCRYPTED_GROUP:
                    settingValue = Encrypt(settingValue);
                    break;
                case PASSWORD_GROUP:
                    settingValue = EncryptWithPassword(settingValue);
                    break;
            }

            _SetValue(groupId, settingKey, settingValue);
        }

        /// <summary>
        /// Returns the DPAPI blob as Base64. Unprotect needs identical entropy, so the same
        /// KeyBytes must be present when the value is read back.
        /// </summary>
        private string EncryptWithPassword(string settingValue)
        {
            var bytes = Encoding.UTF8.GetBytes(settingValue);
            byte[] cipher;

            // encrypt with the password as well if a password is set
            if (KeyBytes != null)
            {
                using (KeyBytes) cipher = ProtectedData.Protect(bytes, KeyBytes.Data, DataProtectionScope.CurrentUser);
            }
            else
            {
                cipher = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
            }
            return Convert.ToBase64String(cipher);
        }

        private string DecryptWithPassword(string encryptedValue)
        {
            string orig;
            // decrypt with custom password if it's set
            if (KeyBytes != null)
            {
                using (KeyBytes) orig = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(encryptedValue), KeyBytes.Data, DataProtectionScope.CurrentUser));
            }
            else
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(encryptedValue), null, DataProtectionScope.CurrentUser));
            }
            return orig;
        }

        /// <summary>
        /// Each call re-reads and decrypts the app key from the database to use as entropy, and the
        /// result is Base64 so that it fits the text column.
        /// </summary>
        public string Encrypt(string settingValue)
        {
            var bytes = Encoding.UTF8.GetBytes(settingValue);
            var encrypted = ProtectedData.Protect(bytes, AppMachineKey, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encrypted);
        }

        public string Decrypt(string encryptedText)
        {
            var bytes = Convert.FromBase64String(encryptedText);
            var decrypted = ProtectedData.Unprotect(bytes, AppMachineKey, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(decrypted);
        }

        /// <summary>
        /// Whenever the stored value is missing or empty, falls back to the application
        /// configuration file, looked up by key alone with the group ignored.
        /// </summary>
        public string GetValueOrDefault(string groupId, string settingKey)
        {
            var val = GetValue(groupId, settingKey);
            if (!string.IsNullOrEmpty(val)) return val;
            return ConfigurationManager.AppSettings[settingKey];
        }

        /// <summary>
        /// Missing and empty values both come back as null; only non-empty stored text is decrypted
        /// for the "e" and "p" groups.
        /// </summary>
        public string GetValue(string groupId, string settingKey)
        {
            var settingValue = _GetValue(groupId, settingKey);
            if (string.IsNullOrEmpty(settingValue)) return null;

            switch (groupId)
            {
                case ENCRYPTED_GROUP:
                    return Decrypt(settingValue);
                case PASSWORD_GROUP:
                    return DecryptWithPassword(settingValue);
            }

            return settingValue;
        }

        /// <summary>
        /// The insert runs in its own transaction; on failure the transaction is rolled back and
        /// the exception rethrown, so callers still see the error.
        /// </summary>
        private void _SetValue(string groupId, string settingKey, string settingValue)
        {
            var db = BeginTransaction();
            try
            {
                var ins =
                    db.PrepareStatement(
                        "insert into settings (group_id, setting_key, setting_value) values (?,?,?)");
                SQLiteBase.BindText(ins, 1, groupId);
                SQLiteBase.BindText(ins, 2, settingKey);
                SQLiteBase.BindText(ins, 3, settingValue);
                db.ExecuteNonQueryPreparedStatement(ins);
                EndTransaction(db);
            }
            catch (Exception)
            {
                RollbackTransaction(db);
                throw;
            }
        }

        /// <summary>
        /// When the query yields no table the result is an empty string, which GetValue then turns
        /// into null.
        /// </summary>
        private string _GetValue(string groupId, string settingKey)
        {
            var db = GetReadOnlyDb();
            var st = db.PrepareStatement("select * from settings where group_id = ? AND setting_key = ?");
            SQLiteBase.BindText(st, 1, groupId);
            SQLiteBase.BindText(st, 2, settingKey);
            var dataTable = SQLiteBase.ExecuteQueryPreparedStatement(st);
            return (dataTable != null) ? GetSettingValue(dataTable.Rows[0]) : String.Empty;
        }
        #endregion
    }
}
