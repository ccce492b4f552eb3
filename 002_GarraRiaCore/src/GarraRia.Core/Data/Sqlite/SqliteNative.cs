/*
 * Declares the native SQLite entry points the wrapper calls, with the result codes and column
 * storage classes it compares against. It also holds helpers that turn managed strings into
 * NUL-terminated UTF-8 arrays and read native UTF-16 pointers back as strings. EnsureLoaded loads
 * the library once under a lock, so a missing engine fails there with a clear message; every
 * DllImport binds to the same library through DllName. ErrorMessage is what SqliteException.Check
 * uses to turn a failing result code into text.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace GarraRia.Core.Data.Sqlite
{
    /// <summary>
    /// P/Invoke surface of the native SQLite engine (e_sqlite3, shipped for each platform by the
    /// SQLitePCLRaw.lib.e_sqlite3 package). Only the calls the ADO.NET wrapper makes.
    /// </summary>
    internal static class SqliteNative
    {
        /// <summary>
        /// This name is both the DllImport target and the library EnsureLoaded loads, so the two
        /// always refer to the same engine.
        /// </summary>
        internal const string DllName = "e_sqlite3";

        // Result codes.
        public const int SQLITE_OK = 0, SQLITE_ERROR = 1, ROW = 100, DONE = 101;
        // Column storage classes (sqlite3_column_type).
        public const int INTEGER = 1, FLOAT = 2, TEXT = 3, BLOB = 4, NULL = 5;

        /// <summary>SQLITE_TRANSIENT: SQLite copies a bound value before the call returns.</summary>
        public static readonly IntPtr Transient = (IntPtr)(-1);

        /// <summary>
        /// Guards _loaded, so concurrent first callers load the library only once.
        /// </summary>
        private static readonly object SyncLock = new object();
        /// <summary>
        /// Set only after a successful TryLoad, so a failed load is tried again on the next call.
        /// </summary>
        private static bool _loaded;

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr sqlite3_libversion();
        /// <summary>
        /// Both return text owned by SQLite; ErrorMessage only reads it and never frees it.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr sqlite3_errstr(int rc);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr sqlite3_errmsg16(IntPtr db);

        /// <summary>
        /// utf8Name must be NUL-terminated UTF-8, as Utf8Z builds it. The handle comes back through
        /// db, and IntPtr.Zero for vfs selects SQLite's default.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] internal static extern int sqlite3_open_v2(byte[] utf8Name, out IntPtr db, int flags, IntPtr vfs);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] internal static extern int sqlite3_close_v2(IntPtr db);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] internal static extern int sqlite3_busy_timeout(IntPtr db, int ms);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] internal static extern void sqlite3_interrupt(IntPtr db);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] internal static extern int sqlite3_changes(IntPtr db);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] internal static extern int sqlite3_total_changes(IntPtr db);

        /// <summary>
        /// The SQL is passed as a raw pointer with its length in nByte, so the caller must keep
        /// that buffer alive during the call. tail receives where the first statement ended when
        /// the text holds several.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] internal static extern int sqlite3_prepare_v2(IntPtr db, IntPtr sql, int nByte, out IntPtr stmt, out IntPtr tail);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] internal static extern int sqlite3_step(IntPtr stmt);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] internal static extern int sqlite3_finalize(IntPtr stmt);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] internal static extern int sqlite3_bind_parameter_index(IntPtr stmt, byte[] utf8Name);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] internal static extern int sqlite3_bind_null(IntPtr stmt, int index);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] internal static extern int sqlite3_bind_int64(IntPtr stmt, int index, long value);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] internal static extern int sqlite3_bind_double(IntPtr stmt, int index, double value);
        /// <summary>
        /// LPWStr marshalling passes the string as UTF-16 to match the 16 variant, and nBytes
        /// counts bytes, so "abc" is 6. The marshalled buffer is freed when the call returns, which
        /// is why Transient is passed to make SQLite copy the text.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] internal static extern int sqlite3_bind_text16(IntPtr stmt, int index, [MarshalAs(UnmanagedType.LPWStr)] string value, int nBytes, IntPtr destructor);
        /// <summary>
        /// The array is pinned only for the duration of the call, so Transient is needed here as
        /// well.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] internal static extern int sqlite3_bind_blob(IntPtr stmt, int index, byte[] value, int nBytes, IntPtr destructor);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] internal static extern int sqlite3_column_count(IntPtr stmt);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr sqlite3_column_name16(IntPtr stmt, int index);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr sqlite3_column_decltype16(IntPtr stmt, int index);
        /// <summary>
        /// Returns one of the storage-class codes INTEGER to NULL declared above.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] internal static extern int sqlite3_column_type(IntPtr stmt, int index);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] internal static extern long sqlite3_column_int64(IntPtr stmt, int index);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] internal static extern double sqlite3_column_double(IntPtr stmt, int index);
        /// <summary>
        /// Returns a pointer into the current row's value; column_bytes16 gives its length in
        /// bytes, which is twice the character count.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr sqlite3_column_text16(IntPtr stmt, int index);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] internal static extern int sqlite3_column_bytes16(IntPtr stmt, int index);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr sqlite3_column_blob(IntPtr stmt, int index);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] internal static extern int sqlite3_column_bytes(IntPtr stmt, int index);

        /// <summary>
        /// Both database names are NUL-terminated UTF-8 arrays, as Utf8Z builds them; failure
        /// returns IntPtr.Zero, with the error recorded on dest.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] internal static extern IntPtr sqlite3_backup_init(IntPtr dest, byte[] destName, IntPtr src, byte[] srcName);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] internal static extern int sqlite3_backup_step(IntPtr backup, int pages);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] internal static extern int sqlite3_backup_finish(IntPtr backup);

        /// <summary>Loads the engine once, so a missing library fails with a clear message
        /// instead of at the first query.</summary>
        internal static void EnsureLoaded()
        {
            lock (SyncLock)
            {
                if (_loaded) return;
                IntPtr handle;
                // A null search path falls back to the default search for the assembly, as
                // DllImport would use; on failure _loaded stays false.
                if (!NativeLibrary.TryLoad(DllName, typeof(SqliteNative).Assembly, null, out handle))
                    throw new DllNotFoundException("The SQLite engine (" + DllName + ") was not found beside the program.");
                _loaded = true;
            }
        }

        // -------- Marshalling --------
        internal static byte[] Utf8Z(string s) { return Encoding.UTF8.GetBytes((s ?? "") + "\0"); }
        // A NUL-terminated UTF-16 string; null for a null pointer.
        internal static string Uni(IntPtr p) { return p == IntPtr.Zero ? null : Marshal.PtrToStringUni(p); }

        /// <summary>The connection's last error, or the generic text of rc when there is no connection.</summary>
        internal static string ErrorMessage(IntPtr db, int rc)
        {
            // With a connection handle, the text is that connection's latest error, read as
            // UTF-16. With IntPtr.Zero, only SQLite's generic text for rc is available, read as
            // UTF-8.
            return db != IntPtr.Zero ? Uni(sqlite3_errmsg16(db)) : Marshal.PtrToStringUTF8(sqlite3_errstr(rc));
        }
    }
}
