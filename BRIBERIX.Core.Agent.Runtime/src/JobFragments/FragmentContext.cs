using System;
using System.Collections.Generic;
using BRIBERIX.Core.Cache;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;

namespace BRIBERIX.Core.Agent.Runtime.JobFragments
{
    /// <summary>
    /// Context information passed to job fragments during execution
    /// </summary>
    public class FragmentContext
    {
        /// <summary>
        /// The ID of the job this fragment belongs to
        /// </summary>
        public int JobId { get; set; }

        /// <summary>
        /// The hash of the agent executing this fragment
        /// </summary>
        public string AgentHash { get; set; } = string.Empty;

        /// <summary>
        /// Shared data storage for cross-fragment communication within a shard group
        /// This enables direct data passing between fragments without external media exchange
        /// </summary>
        public Dictionary<string, object> SharedData { get; set; } = new Dictionary<string, object>();

        /// <summary>
        /// Dependencies configuration for this fragment
        /// </summary>
        public FragmentDependencies Dependencies { get; set; } = new FragmentDependencies();

        /// <summary>
        /// Service for cache operations (distributed locking, etc.)
        /// </summary>
        [JsonIgnore]
        public ICacheService? CacheService { get; set; } = null;

        /// <summary>
        /// Configuration for accessing settings and connection strings
        /// </summary>
        [JsonIgnore]
        public IConfigurationRoot? Configuration { get; set; } = null;

        /// <summary>
        /// Timestamp when the job started
        /// </summary>
        public DateTime ExecutionStartTime { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Shard group ID for coordination with other fragments
        /// </summary>
        public string ShardGroupId { get; set; } = string.Empty;

        /// <summary>
        /// Job name for logging and identification
        /// </summary>
        public string JobName { get; set; } = string.Empty;

        /// <summary>
        /// Cancellation token for fragment execution
        /// </summary>
        [JsonIgnore]
        public System.Threading.CancellationToken CancellationToken { get; set; } = System.Threading.CancellationToken.None;

        /// <summary>
        /// Get shared data by key
        /// </summary>
        public T? GetSharedData<T>(string key, T? defaultValue = default)
        {
            // Returns defaultValue when the key is missing, the stored value is null, or it can't
            // be read as a T. Any convertible value is read as the T asked for, so a long (a whole
            // number back from JSON) reads as an int, text (a job parameter) "8080" as an int and
            // "false" as a bool. A dictionary (also a JSON object read as one) gives its whole
            // numbers that fit as ints, as the fragments that set such dictionaries store them.
            if (SharedData.TryGetValue(key, out var value) && value is T typedValue)
            {
                return WithIntegers(typedValue);
            }
            if (value is IConvertible convertible && typeof(IConvertible).IsAssignableFrom(Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T)))
            {
                try { return (T)Convert.ChangeType(convertible, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), System.Globalization.CultureInfo.InvariantCulture); }
                catch (FormatException) { }
                catch (OverflowException) { }
                catch (InvalidCastException) { }
            }
            else if (value is string json && json.TrimStart().StartsWith('{'))
            {
                try { return WithIntegers(JsonConvert.DeserializeObject<T>(json)); }
                catch (JsonException) { }
            }
            return defaultValue;
        }

        /// <summary>
        /// Gives a dictionary's whole numbers that fit (long when read back from JSON) as ints.
        /// </summary>
        private static T? WithIntegers<T>(T? value)
        {
            if (value is Dictionary<string, object> dictionary)
                foreach (var entry in dictionary.Where(e => e.Value is long number && number is >= int.MinValue and <= int.MaxValue).ToList())
                    dictionary[entry.Key] = (int)(long)entry.Value;
            return value;
        }

        /// <summary>
        /// Set shared data by key
        /// </summary>
        public void SetSharedData<T>(string key, T value)
        {
            // Overwrites any existing value. A null is stored as null, since the ! only silences
            // the nullable warning.
            SharedData[key] = value!;
        }

        /// <summary>
        /// Check if shared data key exists
        /// </summary>
        public bool HasSharedData(string key)
        {
            // True even when the stored value is null or of another type, so this can be true
            // while GetSharedData returns the default.
            return SharedData.ContainsKey(key);
        }
    }

    /// <summary>
    /// Configuration for fragment dependencies
    /// </summary>
    public class FragmentDependencies
    {
        /// <summary>
        /// Required fragments that must complete before this fragment can start
        /// </summary>
        public List<string> RequiredFragments { get; set; } = new List<string>();

        /// <summary>
        /// Optional fragments that can enhance this fragment but are not required
        /// </summary>
        public List<string> OptionalFragments { get; set; } = new List<string>();

        /// <summary>
        /// Data that this fragment needs from other fragments via shared storage
        /// </summary>
        public Dictionary<string, object> SharedData { get; set; } = new Dictionary<string, object>();

        /// <summary>
        /// Add a required fragment dependency
        /// </summary>
        public FragmentDependencies AddRequired(string fragmentId)
        {
            // Duplicate ids are ignored using ordinal, case-sensitive string equality. Returning
            // this allows chained calls.
            if (!RequiredFragments.Contains(fragmentId))
            {
                RequiredFragments.Add(fragmentId);
            }
            return this;
        }

        /// <summary>
        /// Add an optional fragment dependency
        /// </summary>
        public FragmentDependencies AddOptional(string fragmentId)
        {
            if (!OptionalFragments.Contains(fragmentId))
            {
                OptionalFragments.Add(fragmentId);
            }
            return this;
        }

        /// <summary>
        /// Add shared data requirement
        /// </summary>
        public FragmentDependencies AddSharedData<T>(string key, T value)
        {
            // Overwrites an existing value under the same key.
            SharedData[key] = value!;
            return this;
        }

        /// <summary>
        /// Check if all required dependencies are satisfied
        /// </summary>
        public bool AreRequiredDependenciesSatisfied(List<string> completedFragments)
        {
            // An empty RequiredFragments list is always satisfied. Ids must match exactly,
            // including case.
            foreach (var required in RequiredFragments)
            {
                if (!completedFragments.Contains(required))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Get count of satisfied optional dependencies
        /// </summary>
        public int GetSatisfiedOptionalDependenciesCount(List<string> completedFragments)
        {
            // Counts optional ids found in the completed list. For example, optional a, b, c with
            // completed b, c, x gives 2. A duplicate id placed in the list through the setter is
            // counted twice.
            int satisfied = 0;
            foreach (var optional in OptionalFragments)
            {
                if (completedFragments.Contains(optional))
                {
                    satisfied++;
                }
            }
            return satisfied;
        }
    }
}
