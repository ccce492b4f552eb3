/*
 * Keeps SqliteParameter objects in a list in insertion order and allows duplicate names. Lookups
 * by name ignore case and leading '@', ':' and '$' characters, so "@Id" finds a parameter named
 * "id". IndexOf returns the first match or -1. The name-based RemoveAt, GetParameter and
 * SetParameter index the list with that result, so an unknown name throws
 * ArgumentOutOfRangeException.
 */
using System;
using System.Collections.Generic;

namespace GarraRia.Core.Data.Sqlite
{
    public sealed class SqliteParameterCollection : System.Data.Common.DbParameterCollection
    {
        private readonly List<SqliteParameter> _items = new List<SqliteParameter>();

        public override int Count { get { return _items.Count; } }
        public override object SyncRoot { get { return ((System.Collections.ICollection)_items).SyncRoot; } }
        public override bool IsFixedSize { get { return false; } }
        public override bool IsReadOnly { get { return false; } }
        public override bool IsSynchronized { get { return false; } }

        /// <summary>
        /// The cast makes any non-null value that is not a SqliteParameter throw
        /// InvalidCastException; the new item's index is returned.
        /// </summary>
        public override int Add(object value)
        {
            _items.Add((SqliteParameter)value);
            return _items.Count - 1;
        }
        public override void AddRange(Array values)
        {
            foreach (object v in values) Add(v);
        }
        public override void Clear() { _items.Clear(); }
        /// <summary>
        /// A value of another type is searched for as null.
        /// </summary>
        public override bool Contains(object value) { return _items.Contains(value as SqliteParameter); }
        public override bool Contains(string value) { return IndexOf(value) >= 0; }
        public override void CopyTo(Array array, int index) { ((System.Collections.ICollection)_items).CopyTo(array, index); }
        public override System.Collections.IEnumerator GetEnumerator() { return _items.GetEnumerator(); }
        public override int IndexOf(object value) { return _items.IndexOf(value as SqliteParameter); }
        public override int IndexOf(string parameterName)
        {
            return _items.FindIndex(p => string.Equals(Trim(p.ParameterName), Trim(parameterName), StringComparison.OrdinalIgnoreCase));
        }
        public override void Insert(int index, object value) { _items.Insert(index, (SqliteParameter)value); }
        public override void Remove(object value) { _items.Remove(value as SqliteParameter); }
        public override void RemoveAt(int index) { _items.RemoveAt(index); }
        public override void RemoveAt(string parameterName) { _items.RemoveAt(IndexOf(parameterName)); }
        protected override System.Data.Common.DbParameter GetParameter(int index) { return _items[index]; }
        protected override System.Data.Common.DbParameter GetParameter(string parameterName) { return _items[IndexOf(parameterName)]; }
        protected override void SetParameter(int index, System.Data.Common.DbParameter value) { _items[index] = (SqliteParameter)value; }
        protected override void SetParameter(string parameterName, System.Data.Common.DbParameter value) { _items[IndexOf(parameterName)] = (SqliteParameter)value; }

        private static string Trim(string name)
        {
            return (name ?? "").TrimStart('@', ':', '$');
        }
    }
}
