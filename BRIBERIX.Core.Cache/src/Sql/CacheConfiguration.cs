namespace BRIBERIX.Core.Cache.Sql
{
    /// <summary>
    /// Settings for keeping table copies in the local store and deciding when those copies count as
    /// stale.
    /// </summary>
    public class CacheConfiguration
    {
        //Enable automatic background refresh 
        public bool EnableAutoRefresh { get; set; } = true;

        //How often to refresh the cache (default: 1 hour)
        public TimeSpan RefreshInterval { get; set; } = TimeSpan.FromHours(1);

        //Maximum age before cache is considered stale (default: 4 hours)
        public TimeSpan MaxCacheAge { get; set; } = TimeSpan.FromHours(4);

        //Enable fallback to cache when database is unavailable
        public bool CacheOnRead { get; set; } = false;

        //Prefer cache even when connected (default: false - check DB first)
        public bool PreferCacheWhenOnline { get; set; } = false;

        //List of tables to cache with their queries
        public List<TableCacheConfig> Tables { get; set; } = new List<TableCacheConfig>();
    }

    /// <summary>
    /// One cached table: the query whose result is stored, plus an optional age limit that takes
    /// the place of MaxCacheAge.
    /// </summary>
    public class TableCacheConfig
    {
        //Name of the table in the database
        public string TableName { get; set; } = string.Empty;

        //SQL query to execute for caching (e.g. "SELECT * FROM Users")
        public string CacheQuery { get; set; } = string.Empty;

        //Override default cache age for this specific table
        public TimeSpan? CustomMaxAge { get; set; }
    }

    /// <summary>
    /// A snapshot of one cached table's state, used to report how fresh each cache is.
    /// </summary>
    public class CacheStatus
    {
        public string TableName { get; set; } = string.Empty;
        public DateTime? LastCached { get; set; }
        public int RecordCount { get; set; }
        public bool IsStale { get; set; }
        public bool IsEmpty { get; set; }
        public bool HasError { get; set; }
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// Checks run in a fixed order, so an empty cache reads as "Empty" even when HasError or
        /// IsStale is also set, and an error outranks staleness.
        /// </summary>
        public string Status
        {
            get
            {
                if (IsEmpty) return "Empty";
                if (HasError) return "Error";
                if (IsStale) return "Stale";
                return "Fresh";
            }
        }
    }
}
