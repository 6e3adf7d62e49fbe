using System;
using System.Collections.Generic;

namespace Nordelin.Core.SQLite
{
    /// <summary>
    /// This class contains all connections of one SQLite database file.
    /// </summary>
    public class DatabaseConnectionPool : IDisposable
    {
        private bool _disposed;

        private static readonly object _poolLock = new object();

        // This is a 2d dictionary containing all SQLite database objects in the system, for all threads.
        // Access to the database happens from multiple threads without any synchronization mechanism,
        // we don't want to open a new connection for each thread and need to be able to access a connection created
        // by one thread from another, hence the way the dictionary is declared.
        private static readonly Dictionary<string, HashSet<SQLiteBase>> _pool = new Dictionary<string, HashSet<SQLiteBase>>();

        [ThreadStatic] private static Dictionary<string, SQLiteBase>
            threadSpecificDatabasePool;

        public static void Remove(string dbName)
        {
            lock (_poolLock)
            {
                var removalKeys = new List<string>();
                foreach (var keyValuePair in _pool)
                {
                    // Only the connections of that very file are closed; "data.db" does not match
                    // "data.db2".
                    if (keyValuePair.Key == dbName)
                    {
                        foreach (var sqLiteBase in keyValuePair.Value)
                        {
                            sqLiteBase.Dispose();
                        }

                        removalKeys.Add(keyValuePair.Key);
                    }
                    
                }

                // Keys are removed after the loop because changing a Dictionary while enumerating
                // it throws.
                foreach (var removalKey in removalKeys)
                {
                    _pool.Remove(removalKey);
                }
            }
        }

        /// <summary>
        /// This method closes and disposes all SQLite connections kept in the pool.
        /// The actual connection objects are SQLiteBase custom class, see GetConnection method
        /// where the objects are created and added to the pool
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    lock (_poolLock)
                    {
                        
                        // Closes the connections of every file and every thread, not only one.
                        foreach (var connections in _pool.Values)
                        {
                            foreach (var databaseBase in connections)
                            {
                                databaseBase.Dispose();
                            }
                        }
                    }
                }

                _disposed = true;
            }
        }


        public static SQLiteBase GetConnection(string dbName)
        {
            return GetConnection(dbName, false);
        }

        public static SQLiteBase GetConnection(string dbName, bool readOnly)
        {
            // [ThreadStatic] fields start as null on every thread, so each thread builds its own
            // dictionary on first use.
            if (threadSpecificDatabasePool == null)
            {
                threadSpecificDatabasePool = new Dictionary<string, SQLiteBase>(1);
            }

            SQLiteBase sqLiteBase;
            // Read-only and read-write connections are cached separately per thread, e.g.
            // "data.db" with true gives the key "data.dbTrue"; the shared pool is keyed by file
            // name alone, so both modes share one set.
            var key = dbName + readOnly;
            // Remove and Dispose close connections without clearing this thread's dictionary, so a
            // disposed entry is replaced rather than returned.
            if (!threadSpecificDatabasePool.ContainsKey(key) || threadSpecificDatabasePool[key].IsDisposed)
            {
                sqLiteBase = new SQLiteBase(dbName, readOnly);
                threadSpecificDatabasePool[key] = sqLiteBase;
                lock (_poolLock)
                {
                    if (!_pool.ContainsKey(dbName)) _pool[dbName] = new HashSet<SQLiteBase>();
                    _pool[dbName].Add(sqLiteBase);
                }
            }
            else
            {
                sqLiteBase = threadSpecificDatabasePool[key];
            }

            return sqLiteBase;
        }
    }
}
