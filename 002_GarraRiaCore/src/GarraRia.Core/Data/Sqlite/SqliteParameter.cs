/*
 * Holds a name and value for a SqliteCommand. Bind reads only ParameterName and Value, and the
 * other properties just keep what is set. ResetDbType returns DbType to Object, its starting
 * value.
 */
using System;

namespace GarraRia.Core.Data.Sqlite
{
    public sealed class SqliteParameter : System.Data.Common.DbParameter
    {
        public override string ParameterName { get; set; }
        public override System.Data.DbType DbType { get; set; } = System.Data.DbType.Object;
        public override System.Data.ParameterDirection Direction { get; set; } = System.Data.ParameterDirection.Input;
        public override bool IsNullable { get; set; } = true;
        public override int Size { get; set; }
        public override string SourceColumn { get; set; }
        public override System.Data.DataRowVersion SourceVersion { get; set; } = System.Data.DataRowVersion.Current;
        public override bool SourceColumnNullMapping { get; set; }
        public override object Value { get; set; }
        public override void ResetDbType() { DbType = System.Data.DbType.Object; }
    }
}
