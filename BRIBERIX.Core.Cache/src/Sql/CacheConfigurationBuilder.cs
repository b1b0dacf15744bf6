/*
 * Collects cache settings through chained calls. Each call changes one shared CacheConfiguration
 * instance and returns the builder, and Build hands that instance out. A table entry pairs a table
 * name with the query used to cache it. AddTables builds a select-all query from each name, with
 * bracket quoting, while AddTable and AddCommonBusinessTables take their SQL exactly as given.
 */
using System;

namespace BRIBERIX.Core.Cache.Sql
{
    /// <summary>
    /// Builder for cache configuration
    /// </summary>
    public class CacheConfigurationBuilder
    {
        /// <summary>
        /// Build returns this same object rather than a copy, so builder calls made after Build
        /// still change the configuration that was already handed out.
        /// </summary>
        private readonly CacheConfiguration _config = new();

        public CacheConfigurationBuilder EnableAutoRefresh(bool enable = true)
        {
            _config.EnableAutoRefresh = enable;
            return this;
        }

        public CacheConfigurationBuilder SetRefreshInterval(TimeSpan interval)
        {
            _config.RefreshInterval = interval;
            return this;
        }

        public CacheConfigurationBuilder SetMaxCacheAge(TimeSpan maxAge)
        {
            _config.MaxCacheAge = maxAge;
            return this;
        }

        public CacheConfigurationBuilder EnableCacheOnRead(bool enable = true)
        {
            _config.CacheOnRead = enable;
            return this;
        }

        public CacheConfigurationBuilder PreferCacheWhenOnline(bool prefer = true)
        {
            _config.PreferCacheWhenOnline = prefer;
            return this;
        }

        /// <summary>
        /// Entries are appended without checking for an existing one, so adding the same table name
        /// twice yields two entries.
        /// </summary>
        public CacheConfigurationBuilder AddTable(string tableName, string query, TimeSpan? customMaxAge = null)
        {
            _config.Tables.Add(new TableCacheConfig
            {
                TableName = tableName,
                CacheQuery = query,
                CustomMaxAge = customMaxAge
            });
            return this;
        }

        public CacheConfigurationBuilder AddTables(params string[] tableNames)
        {
            foreach (var tableName in tableNames)
            {
                this.AddTable(tableName, $"SELECT * FROM {QuoteTableName(tableName)}");
            }
            return this;
        }

        /// <summary>
        /// Wraps each dot-separated part in brackets unless it already starts with '[', and doubles
        /// any ']' inside it: "dbo.Order]s" becomes "[dbo].[Order]]s]". Null or empty input comes
        /// back as an empty string.
        /// </summary>
        private static string QuoteTableName(string tableName)
        {
            if (string.IsNullOrEmpty(tableName)) return tableName ?? string.Empty;

            var parts = tableName.Split('.');
            for (var i = 0; i < parts.Length; i++)
            {
                if (!parts[i].StartsWith("["))
                    parts[i] = "[" + parts[i].Replace("]", "]]") + "]";
            }
            return string.Join(".", parts);
        }

        public CacheConfigurationBuilder AddCommonBusinessTables()
        {
            return this
                .AddTable("Products", "SELECT * FROM Products WHERE IsActive = 1")
                .AddTable("Customers", "SELECT * FROM Customers WHERE IsActive = 1")
                .AddTable("Categories", "SELECT * FROM Categories")
                .AddTable("Suppliers", "SELECT * FROM Suppliers WHERE IsActive = 1");
        }

        public CacheConfiguration Build() => _config;
    }
}
