/*
 * Maps entity classes to SQL tables and runs basic row operations on an IDbConnection through
 * Dapper. Each entity type is reflected once into a cached Map that holds its table name, its
 * column list and prebuilt INSERT and UPDATE text. The public extension methods look that map up
 * and pass the entity or id as parameters. Column names come from property names via Snake, while
 * parameter names keep the property names, so @OrderId binds to column order_id.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Dapper;

namespace GarraRia.Core.Data
{
    /// <summary>
    /// Table name for an entity. Crud requires it on every entity it handles.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TableAttribute : Attribute
    {
        public TableAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    /// <summary>Excluded from INSERT/UPDATE/SELECT projection (e.g. display-only fields).</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class NotMappedAttribute : Attribute { }

    /// <summary>
    /// PascalCase property to snake_case column mapping + generic INSERT/UPDATE/GET/DELETE.
    /// Update keys on `Id`.
    /// </summary>
    public static class Crud
    {
        /// <summary>
        /// Each uppercase letter becomes an underscore plus its lowercase form, except that no
        /// underscore goes before the first character. For example, "OrderId" gives "order_id",
        /// "Id" gives "id", and "VATRate" gives "v_a_t_rate", since every capital is split.
        /// </summary>
        public static string Snake(string name)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (char.IsUpper(c))
                {
                    if (i > 0) sb.Append('_');
                    sb.Append(char.ToLowerInvariant(c));
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Shared across threads; GetOrAdd builds a type's map on first use and reuses it after
        /// that.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, Map> Maps = new ConcurrentDictionary<Type, Map>();

        private class Map
        {
            public string Table;
            public string[] Columns;
            public string Insert;
            public string Update;
        }

        private static Map GetMap(Type type)
        {
            return Maps.GetOrAdd(type, t =>
            {
                string table = t.GetCustomAttribute<TableAttribute>()?.Name
                               ?? throw new InvalidOperationException(t.Name + " has no [Table] attribute.");
                // Only public instance properties with both a getter and a setter and no NotMapped
                // attribute become columns. Id stays in the INSERT list but is dropped from the
                // SET list below, so Update never changes a row's key.
                string[] columns = t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.CanRead && p.CanWrite && p.GetCustomAttribute<NotMappedAttribute>() == null)
                    .Select(p => p.Name)
                    .ToArray();
                string[] updatable = columns.Where(c => c != "Id").ToArray();
                return new Map
                {
                    Table = table,
                    Columns = columns,
                    Insert = "INSERT INTO " + table + " (" + string.Join(", ", columns.Select(Snake)) +
                             ") VALUES (" + string.Join(", ", columns.Select(c => "@" + c)) + ")",
                    Update = "UPDATE " + table + " SET " + string.Join(", ", updatable.Select(c => Snake(c) + " = @" + c)) +
                             " WHERE id = @Id",
                };
            });
        }

        public static string TableOf<T>() { return GetMap(typeof(T)).Table; }

        public static void Insert<T>(this IDbConnection cn, T entity, IDbTransaction tx = null)
        { cn.Execute(GetMap(typeof(T)).Insert, entity, tx); }

        /// <summary>
        /// Dapper runs the INSERT once for each element of the sequence, so an empty sequence
        /// inserts nothing.
        /// </summary>
        public static void InsertMany<T>(this IDbConnection cn, System.Collections.Generic.IEnumerable<T> entities, IDbTransaction tx = null)
        { cn.Execute(GetMap(typeof(T)).Insert, entities, tx); }

        public static int Update<T>(this IDbConnection cn, T entity, IDbTransaction tx = null)
        { return cn.Execute(GetMap(typeof(T)).Update, entity, tx); }

        /// <summary>
        /// Delete and Update both return Dapper's affected-row count, so 0 means no row had that
        /// id.
        /// </summary>
        public static int Delete<T>(this IDbConnection cn, string id, IDbTransaction tx = null)
        { return cn.Execute("DELETE FROM " + GetMap(typeof(T)).Table + " WHERE id = @id", new { id }, tx); }

        public static T Get<T>(this IDbConnection cn, string id, IDbTransaction tx = null)
        { return cn.QueryFirstOrDefault<T>("SELECT * FROM " + GetMap(typeof(T)).Table + " WHERE id = @id", new { id }, tx); }

        public static System.Collections.Generic.List<T> All<T>(this IDbConnection cn, string orderBy = null)
        {
            // ORDER BY text cannot be a parameter, so it is spliced into the SQL. The pattern
            // allows only word characters, whitespace, dots and commas, so "name DESC, id" passes
            // while anything with a quote, semicolon or parenthesis throws.
            if (orderBy != null && !Regex.IsMatch(orderBy, @"^[\w\s.,]+$")) throw new ArgumentException("Invalid ORDER BY clause", nameof(orderBy));
            return cn.Query<T>("SELECT * FROM " + GetMap(typeof(T)).Table + (orderBy == null ? "" : " ORDER BY " + orderBy)).AsList();
        }
    }
}
