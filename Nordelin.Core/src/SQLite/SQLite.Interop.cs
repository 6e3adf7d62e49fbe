/*
 * Wraps the native SQLite library through P/Invoke. One SQLiteBase object owns one connection
 * handle, which the constructors open and Dispose closes, plus a cache of prepared statements
 * keyed by their SQL text. Callers get a statement from PrepareStatement, bind parameters by
 * 1-based index with the static Bind methods, then run it with ExecuteNonQueryPreparedStatement or
 * ExecuteQueryPreparedStatement. Both step the statement and, on SQLITE_BUSY, retry after a random
 * sleep. Query results come back as a DataTable whose column types are taken from the first row,
 * and strings cross the boundary as null-terminated UTF-8 byte arrays.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Runtime.InteropServices;
using System.Data;
using System.Threading;

namespace Nordelin.Core.SQLite
{
    /// <summary>
    /// P/Invoke wrapper around SQLite native methods.
    /// </summary>
    public class SQLiteBase : IDisposable
    {
        #region Constants
        private const int DEFAULT_SQLITE_OPEN_FLAGS = (SQLITE_OPEN_READWRITE | SQLITE_OPEN_CREATE);
        /// <summary>
        /// Result codes returned by the sqlite3_* calls. The checks below treat any code from
        /// SQLITE_ERROR (1) to SQLITE_NOTADB (26) other than the expected success value as a
        /// failure, and SQLITE_BUSY (5) as a reason to retry.
        /// </summary>
        private const int SQLITE_ABORT = 4;
        private const int SQLITE_AUTH = 23;
        private const int SQLITE_BUSY = 5;
        private const int SQLITE_CANTOPEN = 14;
        private const int SQLITE_CONSTRAINT = 19;
        private const int SQLITE_CORRUPT = 11;
        /// <summary>
        /// Library name used by every SQLite DllImport below; the runtime resolves it to the
        /// platform's native file name.
        /// </summary>
        private const string SQLITE_DLL = "sqlite3";
        private const int SQLITE_DONE = 101;
        private const int SQLITE_EMPTY = 16;
        private const int SQLITE_ERROR = 1;
        private const int SQLITE_FORMAT = 24;
        private const int SQLITE_FULL = 13;
        private const int SQLITE_INTERNAL = 2;
        private const int SQLITE_INTERRUPT = 9;
        private const int SQLITE_IOERR = 10;
        private const int SQLITE_LOCKED = 6;
        private const int SQLITE_MISMATCH = 20;
        private const int SQLITE_MISUSE = 21;
        private const int SQLITE_NOLFS = 22;
        private const int SQLITE_NOMEM = 7;
        private const int SQLITE_NOTADB = 26;
        private const int SQLITE_NOTFOUND = 12;
        private const int SQLITE_OK = 0;
        /// <summary>
        /// Flags for sqlite3_open_v2, combined with bitwise OR; OpenDatabase uses READONLY (0x1),
        /// or READWRITE (0x2) together with CREATE (0x4).
        /// </summary>
        private const int SQLITE_OPEN_CREATE = 0x4;
        private const int SQLITE_OPEN_DELETEONCLOSE = 0x8;
        private const int SQLITE_OPEN_EXCLUSIVE = 0x10;
        private const int SQLITE_OPEN_FULLMUTEX = 0x10000;
        private const int SQLITE_OPEN_MAIN_DB = 0x00000100;
        private const int SQLITE_OPEN_MAIN_JOURNAL = 0x00000800;
        private const int SQLITE_OPEN_MASTER_JOURNAL = 0x00004000;
        private const int SQLITE_OPEN_NOMUTEX = 0x8000;
        private const int SQLITE_OPEN_READONLY = 0x1;
        private const int SQLITE_OPEN_READWRITE = 0x2;
        private const int SQLITE_OPEN_SUBJOURNAL = 0x00002000;
        private const int SQLITE_OPEN_TEMP_DB = 0x00000200;
        private const int SQLITE_OPEN_TEMP_JOURNAL = 0x00001000;
        private const int SQLITE_OPEN_TRANSIENT_DB = 0x00000400;
        private const int SQLITE_PERM = 3;
        private const int SQLITE_PROTOCOL = 15;
        private const int SQLITE_RANGE = 25;
        private const int SQLITE_READONLY = 8;
        private const int SQLITE_ROW = 100;
        private const int SQLITE_SCHEMA = 17;
        /// <summary>
        /// Destructor arguments for the bind calls. SQLITE_TRANSIENT (-1), cast to a pointer, makes
        /// SQLite copy the bound bytes during the call, so the managed array may move or be
        /// collected afterwards.
        /// </summary>
        private const int SQLITE_STATIC = 0;
        private const int SQLITE_TOOBIG = 18;
        private const int SQLITE_TRANSIENT = -1;

        /// <summary>
        /// Values returned by sqlite3_column_type. ReadColumnInfo and ReadColumnValues use them to
        /// pick a .NET type, and NULL (5) falls to their default branches.
        /// </summary>
        public class SQLiteDataTypes
        {
            public const int BLOB = 4;
            public const int FLOAT = 2;
            public const int INT = 1;
            public const int NULL = 5;
            public const int TEXT = 3;
        }
        #endregion

        #region P/Invoke
        [DllImport("kernel32", EntryPoint = "lstrlen")]
        private static extern int lstrlen(IntPtr str);

        /// <summary>
        /// The file name is a null-terminated UTF-8 array made by StringToBytes. The handle comes
        /// back through the out parameter even when the open fails, and a zero vfs pointer selects
        /// SQLite's default file system layer.
        /// </summary>
        [DllImport(SQLITE_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_open_v2(byte[] fileName, out IntPtr database, int flags, IntPtr vfs);
        [DllImport(SQLITE_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_close(IntPtr database);
        [DllImport(SQLITE_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_exec(IntPtr database, IntPtr query, IntPtr callback, IntPtr arguments, out IntPtr error);
        [DllImport(SQLITE_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr sqlite3_errmsg(IntPtr database);
        /// <summary>
        /// length is the byte count of query including its terminating zero. PrepareStatement
        /// ignores tail, so only the first statement in a string is compiled.
        /// </summary>
        [DllImport(SQLITE_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_prepare_v2(IntPtr database, byte[] query, int length, out IntPtr statement, out IntPtr tail);
        [DllImport(SQLITE_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_reset(IntPtr statement);
        [DllImport(SQLITE_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_step(IntPtr statement);

        [DllImport(SQLITE_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_column_count(IntPtr statement);
        [DllImport(SQLITE_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr sqlite3_column_name(IntPtr statement, int columnNumber);
        [DllImport(SQLITE_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_column_type(IntPtr statement, int columnNumber);
        [DllImport(SQLITE_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_column_int(IntPtr statement, int columnNumber);
        [DllImport(SQLITE_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern Int64 sqlite3_column_int64(IntPtr statement, int columnNumber);
        [DllImport(SQLITE_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern double sqlite3_column_double(IntPtr statement, int columnNumber);
        /// <summary>
        /// Points to UTF-8 text owned by SQLite that stays valid only until the next step, reset or
        /// finalize on the statement, so ReadColumnValues copies it at once.
        /// </summary>
        [DllImport(SQLITE_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr sqlite3_column_text(IntPtr statement, int columnNumber);
        [DllImport(SQLITE_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr sqlite3_column_blob(IntPtr statement, int columnNumber);
        [DllImport(SQLITE_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_column_bytes(IntPtr statement, int iCol);
        [DllImport(SQLITE_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr sqlite3_column_table_name(IntPtr statement, int columnNumber);

        [DllImport(SQLITE_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_finalize(IntPtr handle);
        [DllImport(SQLITE_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr sqlite3_free(IntPtr error);

        /// <summary>
        /// Bind parameter indexes are 1-based: the leftmost ? is index 1.
        /// </summary>
        [DllImport(SQLITE_DLL, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int sqlite3_bind_parameter_count(IntPtr statement);
        [DllImport(SQLITE_DLL, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr sqlite3_bind_parameter_name(IntPtr statement, int n);

        [DllImport(SQLITE_DLL, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int sqlite3_bind_blob(IntPtr statement, int n, byte[] blob, int length, IntPtr freetype);
        [DllImport(SQLITE_DLL, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int sqlite3_bind_double(IntPtr statement, int n, double value);
        [DllImport(SQLITE_DLL, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int sqlite3_bind_int(IntPtr statement, int n, int value);
        [DllImport(SQLITE_DLL, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int sqlite3_bind_int64(IntPtr statement, int n, long value);
        [DllImport(SQLITE_DLL, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int sqlite3_bind_null(IntPtr statement, int n);
        [DllImport(SQLITE_DLL, CharSet = CharSet.Unicode)]
        internal static extern int sqlite3_bind_text16(IntPtr statement, int n, string value, int length, IntPtr freetype);
        [DllImport(SQLITE_DLL, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int sqlite3_bind_text(IntPtr statement, int n, byte[] value, int length, IntPtr freetype);

        [DllImport(SQLITE_DLL, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void sqlite3_busy_timeout(IntPtr handle, int ms);

        /// <summary>
        /// Reports the library's compile-time threading mode; OpenDatabase accepts only the value
        /// 1.
        /// </summary>
        [DllImport(SQLITE_DLL, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int sqlite3_threadsafe();

        #endregion

        #region Methods
        /// <summary>
        /// Set only once the open and any attaches have succeeded, because OpenDatabase throws on
        /// failure.
        /// </summary>
        public string DatabaseName;
        /// <summary>
        /// Statement handles keyed by exact SQL text, so every PrepareStatement call with the same
        /// string reuses one native statement; CloseDatabase finalizes the cached handles before it
        /// closes the connection.
        /// </summary>
        readonly System.Collections.Generic.IDictionary<string, IntPtr> _preparedStatements = new System.Collections.Generic.Dictionary<string, IntPtr>();
        /// <summary>
        /// Maps each attached file name to its schema alias (db_0, db_1 and so on, in attach
        /// order); SQL refers to an attached database through that alias.
        /// </summary>
        public readonly System.Collections.Generic.Dictionary<string, string> AttachedDatabases = new System.Collections.Generic.Dictionary<string, string>();
        /// <summary>
        /// Records the mode passed to OpenDatabase; assigning it later does not reopen the
        /// connection.
        /// </summary>
        public bool ReadOnly;

        /// <summary>
        /// Native connection handle. Zero means no connection is open, and CloseDatabase checks for
        /// zero before calling sqlite3_close.
        /// </summary>
        IntPtr _databasePtr = IntPtr.Zero;
        /// <summary>
        /// Opens read-write; the empty list passed on attaches nothing.
        /// </summary>
        public SQLiteBase(string baseName)
            : this(baseName, new List<string>())
        {
        }

        public SQLiteBase(string baseName, List<string> attachDatabases)
        {
            OpenDatabase(baseName, false, attachDatabases);
            DatabaseName = baseName;
        }

        public SQLiteBase(string baseName, bool readOnly)
        {
            // Passes null for the attach list, and OpenDatabase skips a null list.
            OpenDatabase(baseName, readOnly, null);
            DatabaseName = baseName;
        }
        public SQLiteBase(string baseName, bool readOnly, List<string> attachDatabases)
        {
            OpenDatabase(baseName, readOnly, attachDatabases);
            DatabaseName = baseName;
        }

        /// <summary>
        /// Transaction nesting depth. Only the begin that raises it from 0 to 1 starts a
        /// transaction, and only the end that lowers it from 1 to 0 commits. Example: Begin, Begin,
        /// End, End sends BEGIN IMMEDIATE on the first call and COMMIT on the last.
        /// </summary>
        public int RefCount;

         /// <summary>
         /// Set by the first Dispose, so later calls do not finalize statements or close the
         /// connection again.
         /// </summary>
         public bool IsDisposed { get; private set; }
         public void Dispose()
         {
             this.Dispose(true);
             GC.SuppressFinalize(this);
         }

         /// <summary>
         /// Dispose method.
         /// </summary>
         /// <param name="disposing">Set TRUE to dispose managed resources.</param>
         private void Dispose(bool disposing)
         {
             if (!this.IsDisposed)
             {
                 this.CloseDatabase();
                 this.IsDisposed = true;
             }
         }

        /// <summary>
        /// Opens connection with the database.
        /// </summary>
        /// <param name="baseName">Database name to be open.</param>
        private void OpenDatabase(string baseName, bool readOnly, List<string> attachDatabases)
        {
            ReadOnly = readOnly;
            // SQLite refuses CREATE together with READONLY, so only a read-write open may create.
            int flags = readOnly ? SQLITE_OPEN_READONLY : (SQLITE_OPEN_CREATE | SQLITE_OPEN_READWRITE);
            // StringToBytes adds a trailing zero, which the native call reads as the end of a C
            // string.
            byte[] baseNameBytes = StringToBytes(baseName);
            if (sqlite3_open_v2(baseNameBytes, out _databasePtr, flags, IntPtr.Zero) != SQLITE_OK)
            {
                // SQLite allocates a handle even when the open fails, and it must still be closed.
                sqlite3_close(_databasePtr);
                _databasePtr = IntPtr.Zero;
                // Throwing here makes the constructor fail, so the caller never receives an object
                // without a connection.
                throw new Exception("Error with opening database " + baseName + "!");
            }
            // Mode 1 is serialized mode, in which SQLite guards the connection with its own mutex.
            // The check runs after the open, so the connection is closed before the exception is
            // thrown.
            if (sqlite3_threadsafe() != 1)
            {
                CloseDatabase();
                throw new Exception("SQLite is not thread safe enabled!");
            }
            // A pragma or an attach that throws closes the connection, as no object is returned to
            // dispose it.
            try
            {
                // for file databases make sure SYNC=normal and set the cache size
                if (string.Compare(baseName, ":memory:", true) != 0)
                {
                    // if read only skipping synchronous
                    if (!readOnly)
                    {
                        // NORMAL syncs to disk less often than FULL, giving up some durability on
                        // power loss in exchange for fewer flushes.
                        ExecuteNonQuery(string.Format("PRAGMA synchronous={0}", "Normal"));
                    }
                    // A positive cache_size counts pages, so with 4096-byte pages this is 64 MiB
                    // per connection.
                    ExecuteNonQuery(string.Format("PRAGMA cache_size={0}", 0x4000));
                }
                // A null list (from the readOnly-only constructor) and an empty list both attach
                // nothing.
                if(attachDatabases != null)
                {
                    AttachDatabase(attachDatabases);
                }
            }
            catch (Exception)
            {
                CloseDatabase();
                // The rethrow keeps the original exception and its stack trace.
                throw;
            }

        }

        /// <summary>
        /// Close connection with the database.
        /// </summary>
        void CloseDatabase()
        {
            // Statements are finalized first, because sqlite3_close returns SQLITE_BUSY and leaves
            // the connection open while unfinalized statements remain.
            foreach (IntPtr stmt in _preparedStatements.Values)
            {
                sqlite3_finalize(stmt);
            }
            // The handle is zero after a failed open, so sqlite3_close is skipped on that path.
            if (_databasePtr != IntPtr.Zero)
            {
                sqlite3_close(_databasePtr);
                _databasePtr = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Attaches each new file under the next free alias and skips files already in
        /// AttachedDatabases. Example: with nothing attached, [a.db, b.db] gives db_0 and db_1; a
        /// later call with [b.db, c.db] adds only c.db, as db_2.
        /// </summary>
        public void AttachDatabase(List<string> dbFiles)
        {
            foreach (var db in dbFiles)
            {
                if (!AttachedDatabases.ContainsKey(db))
                {
                    string name = string.Format("db_{0}", AttachedDatabases.Count);
                    // Each alias gives a different SQL string, so each attach is cached as its own
                    // statement in _preparedStatements; the file name is bound as parameter 1.
                    IntPtr stmt = this.PrepareStatement(string.Format("ATTACH DATABASE ? as {0}", name));
                    BindText(stmt, 1, db);
                    ExecuteNonQueryPreparedStatement(stmt);
                    // Recorded only after the attach succeeds. If the execute throws, the map is
                    // unchanged and the next attach reuses the same alias.
                    AttachedDatabases[db] = name;
                }
            }
        }
        /// <summary>
        /// Looks the name up in sqlite_master, the schema table of the main database. Any schema
        /// object with that name, such as an index or view, also gives true.
        /// </summary>
        public bool TableExists(string tableName)
        {
            IntPtr stmt = this.PrepareStatement("SELECT name FROM sqlite_master WHERE name=?");
            BindText(stmt, 1, tableName);
            DataTable dt = ExecuteQueryPreparedStatement(stmt);
            // ExecuteQueryPreparedStatement returns null when no row comes back, so a non-null
            // table means at least one match.
            return dt != null;
        }
        /// <summary>
        /// Executes a query that does not return data.
        /// </summary>
        /// <param name="query">Query to be executed.</param>
        public void ExecuteNonQuery(string query)
        {
            // The statement stays compiled in the cache for the life of the connection, and only
            // the first statement in the string runs.
            ExecuteNonQueryPreparedStatement(this.PrepareStatement(query));
        }
        /// <summary>
        /// Both begin methods send BEGIN IMMEDIATE, which takes the database's write lock when the
        /// transaction starts instead of at its first write.
        /// </summary>
        public void BeginTransaction()
        {
            if (this.RefCount++ == 0)
            {
                ExecuteNonQuery("BEGIN IMMEDIATE");
            }
        }
        public void BeginTransactionImmediate()
        {
            if (this.RefCount++ == 0)
            {
                ExecuteNonQuery("BEGIN IMMEDIATE");
            }
        }
        public void EndTransaction()
        {
            // The depth is checked before it is decremented, so COMMIT is sent only when this call
            // closes the outermost begin (depth 1).
            if ((this.RefCount - 1) == 0)
            {
                ExecuteNonQuery("COMMIT");
            }
            this.RefCount--;
        }
        public void RollbackTransaction()
        {
            // Sets the depth to zero whatever the nesting. ROLLBACK undoes the whole transaction,
            // including work done at inner levels.
            this.RefCount = 0;
            ExecuteNonQuery("ROLLBACK");
        }
        /// <summary>
        /// Creates a query object.
        /// </summary>
        /// <param name="query">Query text.</param>
        public IntPtr PrepareStatement(string query)
        {
            IntPtr stmt;
            // Cache hit: resetting lets the statement be stepped again from the start. Its earlier
            // bindings stay in place until they are rebound.
            if (_preparedStatements.ContainsKey(query))
            {
                stmt = _preparedStatements[query];
                ResetPreparedStatement(stmt);
                return stmt;
            }

            int result;
            byte[] queryBytes = StringToBytes(query);
            IntPtr tail;
            do
            {
                // queryBytes.Length counts the terminating zero, which SQLite takes as the end of
                // the text.
                result = sqlite3_prepare_v2(_databasePtr, queryBytes, queryBytes.Length, out stmt, out tail);
                // Codes 1 to 26 other than OK are errors. SQLITE_BUSY sleeps for a random 1 to 149
                // ms so competing connections do not retry in step and then tries the prepare
                // again; any other code throws with its number.
                if ((result != SQLITE_OK) && (result >= SQLITE_ERROR) && (result <= SQLITE_NOTADB))
                {
                    if (result == SQLITE_BUSY) System.Threading.Thread.Sleep(new Random().Next(1, 150));
                    else throw new Exception(String.Format("db access error {0}", result));
                }
            } while (result == SQLITE_BUSY);
            // SQLite returns a zero handle for text that holds no statement, such as an empty
            // string or only a comment; that handle is returned without being cached.
            if (stmt != IntPtr.Zero)
            {
                _preparedStatements[query] = stmt;
            }
            // The handle stays owned by the cache. FinalizeStatement is the way to finalize it
            // early, because it also removes the handle from the cache.
            return stmt;
        }
        /// <summary>
        /// Retrieves memory to original state.
        /// </summary>
        /// <param name="statement">Object used to retrieve memory.</param>
        public static void ResetPreparedStatement(IntPtr statement)
        {
            // The return value is ignored. sqlite3_reset repeats the error of the last step, and
            // the execute methods have already reported that error.
            sqlite3_reset(statement);
        }
        public void FinalizeStatement(IntPtr statement)
        {
            if (statement != IntPtr.Zero)
            {
                // Iterates over a copy because removing entries from a dictionary while
                // enumerating it throws.
                foreach (var item in new List<KeyValuePair<string, IntPtr>>(_preparedStatements))
                {
                    if (item.Value == statement) _preparedStatements.Remove(item.Key);
                }
                sqlite3_finalize(statement);
            }
        }

        /// <summary>
        /// A null text becomes an empty string in StringToBytes, so SQL NULL must be bound with
        /// BindNull.
        /// </summary>
        public static void BindText(IntPtr statement, int paramIndex, string text)
        {
            byte[] textBytes = StringToBytes(text);
            int result = sqlite3_bind_text(statement, paramIndex, textBytes, textBytes.Length, (IntPtr)(SQLITE_TRANSIENT));
            // There is no retry here: every code from 1 to 26 throws, including SQLITE_RANGE (25)
            // for an index outside 1 to the parameter count.
            if ((result != SQLITE_OK) && (result >= SQLITE_ERROR) && (result <= SQLITE_NOTADB))
            {
                throw new Exception(String.Format("db access error {0}", result));
            }
        }

        public static void BindNull(IntPtr statement, int paramIndex)
        {
            int result = sqlite3_bind_null(statement, paramIndex);
            if ((result != SQLITE_OK) && (result >= SQLITE_ERROR) && (result <= SQLITE_NOTADB))
            {
                throw new Exception(String.Format("db access error {0}", result));
            }
        }

        public static void BindDouble(IntPtr statement, int paramIndex, double value)
        {
            int result = sqlite3_bind_double(statement, paramIndex, value);
            if ((result != SQLITE_OK) && (result >= SQLITE_ERROR) && (result <= SQLITE_NOTADB))
            {
                throw new Exception(String.Format("db access error {0}", result));
            }
        }
        /// <summary>
        /// Binds a 32-bit value; BindLong covers the full 64-bit range.
        /// </summary>
        public static void BindInteger(IntPtr statement, int paramIndex, int value)
        {
            int result = sqlite3_bind_int(statement, paramIndex, value);
            if ((result != SQLITE_OK) && (result >= SQLITE_ERROR) && (result <= SQLITE_NOTADB))
            {
                throw new Exception(String.Format("db access error {0}", result));
            }
        }
        public static void BindLong(IntPtr statement, int paramIndex, long value)
        {
            int result = sqlite3_bind_int64(statement, paramIndex, value);
            if ((result != SQLITE_OK) && (result >= SQLITE_ERROR) && (result <= SQLITE_NOTADB))
            {
                throw new Exception(String.Format("db access error {0}", result));
            }
        }
        public static void BindBlob(IntPtr statement, int paramIndex, byte[] bytes)
        {
            // bytes must not be null, because its Length is read before the native call.
            int result = sqlite3_bind_blob(statement, paramIndex, bytes, bytes.Length, (IntPtr)(SQLITE_TRANSIENT));
            if ((result != SQLITE_OK) && (result >= SQLITE_ERROR) && (result <= SQLITE_NOTADB))
            {
                throw new Exception(String.Format("db access error {0}", result));
            }
        }
        /// <summary>
        /// Executes a query that does not return data.
        /// </summary>
        /// <param name="statement">Query to be executed.</param>
        public void ExecuteNonQueryPreparedStatement(IntPtr statement)
        {
            int result;

            // Steps until SQLITE_DONE. A statement that yields a row returns SQLITE_ROW (100),
            // which is outside the error range, so the loop ends after one step without reading
            // the row.
            do
            {
                result = sqlite3_step(statement);
                if ((result != SQLITE_DONE) && (result >= SQLITE_ERROR) && (result <= SQLITE_NOTADB))
                {
                    // After the sleep, the same statement is stepped again, and this repeats while
                    // the result stays SQLITE_BUSY.
                    if (result == SQLITE_BUSY) System.Threading.Thread.Sleep(new Random().Next(1, 150));
                    else throw new Exception(String.Format("db access error {0}", result));
                }
            } while (result == SQLITE_BUSY);
        }
        /// <summary>
        /// Executes a query that returns data.
        /// </summary>
        /// <param name="statement">Query to be executed.</param>
        public static DataTable ExecuteQueryPreparedStatement(IntPtr statement)
        {
            // Stays null when the first step gives SQLITE_DONE, so a query with no rows returns
            // null, not an empty table; TableExists relies on this.
            DataTable datatable = null;
            int result;

            try
            {
                do
                {
                    result = sqlite3_step(statement);

                    if (result == SQLITE_ROW)
                    {
                        // A busy step after some rows goes on with the same table, keeping the rows
                        // already read.
                        if (datatable == null)
                        {
                            datatable = new DataTable("resultTable");
                            // Column types come from the first row's values, because SQLite types
                            // each value rather than each column. A later value of another storage
                            // class must convert to that column's type when its row is added.
                            ReadColumnInfo(statement, datatable);
                        }

                        // Reads all remaining rows in this inner loop and leaves on the first code
                        // other than SQLITE_ROW, which the check below handles.
                        while (result == SQLITE_ROW)
                        {
                            ReadColumnValues(statement, datatable);
                            result = sqlite3_step(statement);
                        }
                    }
                    // Also checked after rows were read, so an error there is not taken for the end.
                    if ((result != SQLITE_DONE) && (result >= SQLITE_ERROR) && (result <= SQLITE_NOTADB))
                    {
                        if (result == SQLITE_BUSY) System.Threading.Thread.Sleep(new Random().Next(1, 150));
                        else throw new Exception(String.Format("db access error {0}", result));
                    }
                } while (result == SQLITE_BUSY);
            }
            catch (Exception)
            {
                // The cached statement is reset so it does not keep holding the read lock.
                ResetPreparedStatement(statement);
                throw;
            }
            // After success the statement is left at its end. It is reset only by the next
            // PrepareStatement with the same text, or by the catch above.
            return datatable;
        }
        /// <summary>
        /// Executes a query that returns data.
        /// </summary>
        /// <param name="query">Query to be executed.</param>
        DataTable ExecuteQuery(string query)
        {
            // Same caching and null-on-no-rows behaviour as calling PrepareStatement and
            // ExecuteQueryPreparedStatement directly.
            return ExecuteQueryPreparedStatement(this.PrepareStatement(query));
        }
        /// <summary>
        /// Reads column ammount and information.
        /// </summary>
        /// <param name="statement">Query to be executed.</param>
        static void ReadColumnInfo(IntPtr statement, DataTable resultsTable)
        {
            // Must be called while the statement is on its first row, because sqlite3_column_type
            // reports the current value's type, not a declared type.
            int columns = sqlite3_column_count(statement);
            string columnName;
            int columnType;
            for (int i = 0; i < columns; i++)
            {
                // Names are the alias or expression text of each result column. Two result columns
                // with the same name make Columns.Add throw a DuplicateNameException.
                columnName = PointerToString(sqlite3_column_name(statement, i), -1);
                columnType = sqlite3_column_type(statement, i);
                switch (columnType)
                {
                    case SQLiteDataTypes.INT://Integer
                        resultsTable.Columns.Add(columnName, Type.GetType("System.Int64"));
                        break;
                    case SQLiteDataTypes.FLOAT://Float
                        resultsTable.Columns.Add(columnName, Type.GetType("System.Double"));
                        break;
                    case SQLiteDataTypes.TEXT://Text
                        resultsTable.Columns.Add(columnName, Type.GetType("System.String"));
                        break;
                    case SQLiteDataTypes.BLOB://BLOB
                        resultsTable.Columns.Add(columnName, Type.GetType("System.Byte[]"));
                        break;
                    // A NULL in the first row makes the whole column string-typed, so later values
                    // in that column are stored as strings.
                    default:
                        resultsTable.Columns.Add(columnName, Type.GetType("System.String"));
                        break;
                }
            }
        }

        static void ReadColumnValues(IntPtr statement, DataTable resultsTable)
        {
            // Uses the column count set from the first row, which matches every later step of the
            // same statement.
            int columns = resultsTable.Columns.Count;
            object[] values = new object[columns];
            int columnType;

            for (int i = 0; i < resultsTable.Columns.Count; i++)
            {
                columnType = sqlite3_column_type(statement, i);
                switch (columnType)
                {
                    case SQLiteDataTypes.INT://Integer
                        // Read as 64-bit so that integers beyond int range are kept whole,
                        // matching the Int64 column type.
                        values[i] = sqlite3_column_int64(statement, i);
                        break;
                    case SQLiteDataTypes.FLOAT://Float
                        values[i] = sqlite3_column_double(statement, i);
                        break;
                    case SQLiteDataTypes.TEXT://Text
                        // -1 makes PointerToString scan for the terminating zero byte.
                        values[i] = PointerToString(sqlite3_column_text(statement, i), -1);
                        break;
                    case SQLiteDataTypes.BLOB://BLOB
                        var blob = sqlite3_column_blob(statement, i);
                        var len = sqlite3_column_bytes(statement, i);
                        // Copies exactly len bytes, because a blob may contain zeros and has no
                        // terminator.
                        values[i] = PointerToBytes(blob, len);
                        break;
                    default:
                        // SQL NULL is stored as an empty string in a text column, so NULL and ''
                        // cannot be told apart there; other columns hold DBNull.
                        values[i] = resultsTable.Columns[i].DataType == typeof(string) ? (object)String.Empty : DBNull.Value;
                        break;
                }
            }
            // Rows.Add converts each value to its column's type and throws if the conversion
            // fails.
            resultsTable.Rows.Add(values);
        }
        /// <summary>
        /// Shared by all conversions in both directions; GetBytes writes no byte-order mark, so the
        /// output is plain UTF-8.
        /// </summary>
        private static Encoding _utf8 = new UTF8Encoding();

        /// <summary>
        /// Converts string to the format accepted by SQLite.
        /// </summary>
        /// <param name="sourceText">String to be converted</param>
        public static byte[] StringToBytes(string sourceText)
        {
            if (sourceText == null)
            {
                sourceText = String.Empty;
            }

            byte[] bytes;
            // One extra byte for the terminator. Example: "héllo" is 6 UTF-8 bytes because é takes
            // two, so the array has 7 and bytes[6] is the zero.
            int byteCount = _utf8.GetByteCount(sourceText) + 1;
            bytes = new byte[byteCount];
            byteCount = _utf8.GetBytes(sourceText, 0, sourceText.Length, bytes, 0);
            bytes[byteCount] = 0;
            return bytes;
        }

        /// <summary>
        /// Helper function to retrieve a string from the encoded data source.
        /// </summary>
        /// <param name="nativestring">Pointer to memory.</param>
        /// <param name="nativestringlen">Lenght of string.</param>
        /// <returns>String with data.</returns>
        public static string PointerToString(IntPtr nativestring, int nativestringlen)
        {
            // A zero length and a null pointer both give an empty string, so NULL text read
            // through here looks the same as ''.
            if (nativestringlen == 0 || nativestring == IntPtr.Zero)
                return "";
            if (nativestringlen == -1)
            {
                // The do-while raises the length from -1 to 0 before its first read, then stops at
                // the first zero byte. Example: bytes 'a', 'b', 0 give a length of 2, and a
                // leading zero gives 0.
                do
                {
                    nativestringlen++;
                } while (Marshal.ReadByte(nativestring, nativestringlen) != 0);
            }

            byte[] buffer = new byte[nativestringlen];

            //Copies the data from the source to the destination.
            //In other words, copies the data from the chunk of unmanaged memory to the 
            //newly allocated managed memory space (managedSource).
            Marshal.Copy(nativestring, buffer, 0, nativestringlen);

            // Decodes only the copied bytes; UTF8Encoding's default settings turn invalid
            // sequences into replacement characters instead of throwing.
            return _utf8.GetString(buffer, 0, nativestringlen);
        }

        static byte[] PointerToBytes(IntPtr ptr, int length)
        {
            // SQLite returns a null pointer for a zero-length blob, so such a value comes back as
            // null rather than as an empty array.
            if (ptr == IntPtr.Zero)
                return null;
            var bytes = new byte[length];
            Marshal.Copy(ptr, bytes, 0, length);
            return bytes;
        }
        #endregion
    }
}
