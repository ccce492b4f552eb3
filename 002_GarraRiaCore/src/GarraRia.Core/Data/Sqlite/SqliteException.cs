using System;
using System.Data.Common;

namespace GarraRia.Core.Data.Sqlite
{
    /// <summary>An error reported by the SQLite engine; ErrorCode is its result code.</summary>
    public sealed class SqliteException : DbException
    {
        public SqliteException(string message, int errorCode) : base(message, errorCode) { }

        /// <summary>Throws for any result code other than OK, ROW and DONE.</summary>
        internal static void Check(IntPtr db, int rc)
        {
            if (rc == SqliteNative.SQLITE_OK || rc == SqliteNative.ROW || rc == SqliteNative.DONE) return;
            throw new SqliteException(SqliteNative.ErrorMessage(db, rc), rc);
        }
    }
}
