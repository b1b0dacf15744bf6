namespace BRIBERIX.Core.Agent.Runtime.JobFragments;

/// <summary>
/// Represents the result of executing a single job fragment.
/// </summary>
public class FragmentResult
{
    /// <summary>
    /// Gets or sets the fragment identifier that was executed.
    /// </summary>
    public string FragmentId { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets whether the fragment execution was successful.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Gets or sets any output data produced by the fragment.
    /// </summary>
    public Dictionary<string, object> OutputData { get; set; } = new();

    /// <summary>
    /// Gets or sets error information if execution failed.
    /// </summary>
    public string ErrorMessage { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the time taken to execute the fragment.
    /// </summary>
    public TimeSpan ExecutionTime { get; set; }

    /// <summary>
    /// Gets or sets the timestamp when the fragment execution completed.
    /// </summary>
    public DateTime CompletedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Gets or sets the agent hash that executed this fragment.
    /// </summary>
    public string ExecutingAgentHash { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets any dependencies that were satisfied during execution.
    /// </summary>
    public List<string> DependenciesSatisfied { get; set; } = new();

    /// <summary>
    /// Create a successful fragment result.
    /// </summary>
    /// <param name="fragmentId">The fragment identifier.</param>
    /// <param name="outputData">Optional output data.</param>
    /// <param name="executionTime">Optional execution time.</param>
    /// <param name="agentHash">The executing agent hash.</param>
    /// <returns>Success fragment result.</returns>
    public static FragmentResult CreateSuccess(string fragmentId, Dictionary<string, object>? outputData = null, TimeSpan executionTime = default, string agentHash = "")
    {
        // A null outputData becomes an empty dictionary, so OutputData is never null from this
        // factory.
        return new FragmentResult
        {
            Success = true,
            FragmentId = fragmentId,
            OutputData = outputData ?? new Dictionary<string, object>(),
            ExecutionTime = executionTime,
            ExecutingAgentHash = agentHash
        };
    }

    /// <summary>
    /// Create a failed fragment result.
    /// </summary>
    /// <param name="fragmentId">The fragment identifier.</param>
    /// <param name="errorMessage">The error message.</param>
    /// <param name="executionTime">Optional execution time.</param>
    /// <param name="agentHash">The executing agent hash.</param>
    /// <returns>Failed fragment result.</returns>
    public static FragmentResult CreateFailure(string fragmentId, string errorMessage, TimeSpan executionTime = default, string agentHash = "")
    {
        // CompletedAt keeps its initializer value, the moment this object was created, and
        // OutputData starts empty.
        return new FragmentResult
        {
            Success = false,
            FragmentId = fragmentId,
            ErrorMessage = errorMessage,
            ExecutionTime = executionTime,
            ExecutingAgentHash = agentHash
        };
    }

    /// <summary>
    /// Add output data to the fragment result.
    /// </summary>
    /// <param name="key">The output key.</param>
    /// <param name="value">The output value.</param>
    /// <returns>This result for fluent interface.</returns>
    public FragmentResult WithOutput<T>(string key, T value)
    {
        // Overwrites an existing key instead of throwing. A null value is stored as null despite
        // the non-nullable type.
        OutputData[key] = value!;
        return this;
    }

    /// <summary>
    /// Add a satisfied dependency to the fragment result.
    /// </summary>
    /// <param name="dependencyId">The dependency fragment ID.</param>
    /// <returns>This result for fluent interface.</returns>
    public FragmentResult WithSatisfiedDependency(string dependencyId)
    {
        // Duplicates are kept, so an ID added twice appears twice.
        DependenciesSatisfied.Add(dependencyId);
        return this;
    }
}

/// <summary>
/// Represents the result of executing all fragments within a job shard.
/// </summary>
public class ShardExecutionResult
{
    /// <summary>
    /// Gets or sets the shard group identifier.
    /// </summary>
    public string ShardGroupId { get; set; } = string.Empty;

    /// <summary>
    /// Guards _fragmentResults for every member that reads or changes it. C# locks are re-entrant,
    /// so a member holding it may call other locked members, as GetSuccessRate does.
    /// </summary>
    private readonly object _lockObject = new object();
    private List<FragmentResult> _fragmentResults = new List<FragmentResult>();
    
    /// <summary>
    /// Gets or sets the execution results for all fragments in this shard.
    /// </summary>
    public List<FragmentResult> FragmentResults 
    { 
        get 
        {
            lock (_lockObject)
            {
                // Returns a copy, so changes to the returned list do not reach this result. Use
                // AddFragmentResult to add.
                return new List<FragmentResult>(_fragmentResults);
            }
        }
        set 
        {
            lock (_lockObject)
            {
                // Stores the given list itself, not a copy, so later changes the caller makes to
                // it show up here. Null becomes an empty list.
                _fragmentResults = value ?? new List<FragmentResult>();
            }
        }
    }

    /// <summary>
    /// Adds a fragment result in a thread-safe manner.
    /// </summary>
    /// <param name="result">The fragment result to add.</param>
    public void AddFragmentResult(FragmentResult result)
    {
        // Null results are ignored.
        if (result != null)
        {
            lock (_lockObject)
            {
                _fragmentResults.Add(result);
            }
        }
    }

    /// <summary>
    /// Adds multiple fragment results in a thread-safe manner.
    /// </summary>
    /// <param name="results">The fragment results to add.</param>
    public void AddFragmentResults(IEnumerable<FragmentResult> results)
    {
        // A null sequence is ignored.
        if (results != null)
        {
            lock (_lockObject)
            {
                _fragmentResults.AddRange(results);
            }
        }
    }

    /// <summary>
    /// Gets whether all fragments in the shard completed successfully.
    /// </summary>
    public bool AllFragmentsSucceeded 
    { 
        get 
        {
            lock (_lockObject)
            {
                // All is true for an empty list, so a shard with no results counts as fully
                // succeeded.
                return _fragmentResults.All(r => r.Success);
            }
        }
    }

    /// <summary>
    /// Gets the total execution time for the entire shard.
    /// </summary>
    public TimeSpan TotalExecutionTime { get; set; }

    /// <summary>
    /// Gets the count of successful fragment executions.
    /// </summary>
    public int SuccessfulFragmentCount 
    { 
        get 
        {
            lock (_lockObject)
            {
                return _fragmentResults.Count(r => r.Success);
            }
        }
    }

    /// <summary>
    /// Gets the count of failed fragment executions.
    /// </summary>
    public int FailedFragmentCount 
    { 
        get 
        {
            lock (_lockObject)
            {
                return _fragmentResults.Count(r => !r.Success);
            }
        }
    }

    /// <summary>
    /// Gets the total number of fragments executed.
    /// </summary>
    public int TotalFragmentCount 
    { 
        get 
        {
            lock (_lockObject)
            {
                return _fragmentResults.Count;
            }
        }
    }

    /// <summary>
    /// Gets any error messages from failed fragments.
    /// </summary>
    public List<string> ErrorMessages 
    { 
        get 
        {
            lock (_lockObject)
            {
                // A failed result without a message contributes an empty string.
                return _fragmentResults.Where(r => !r.Success).Select(r => r.ErrorMessage).ToList();
            }
        }
    }

    /// <summary>
    /// Gets the timestamp when shard execution started.
    /// </summary>
    public DateTime StartedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Gets the timestamp when shard execution completed.
    /// </summary>
    public DateTime CompletedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Gets the agent hash that coordinated this shard execution.
    /// </summary>
    public string CoordinatingAgentHash { get; set; } = string.Empty;

    /// <summary>
    /// Get a specific fragment result by fragment ID.
    /// </summary>
    /// <param name="fragmentId">The fragment identifier.</param>
    /// <returns>The fragment result or null if not found.</returns>
    public FragmentResult? GetFragmentResult(string fragmentId)
    {
        lock (_lockObject)
        {
            // With duplicate fragment IDs the first one added wins. Returns null when none match.
            return _fragmentResults.FirstOrDefault(r => r.FragmentId == fragmentId);
        }
    }

    /// <summary>
    /// Get all successful fragment results.
    /// </summary>
    /// <returns>List of successful fragment results.</returns>
    public List<FragmentResult> GetSuccessfulResults()
    {
        lock (_lockObject)
        {
            return _fragmentResults.Where(r => r.Success).ToList();
        }
    }

    /// <summary>
    /// Get all failed fragment results.
    /// </summary>
    /// <returns>List of failed fragment results.</returns>
    public List<FragmentResult> GetFailedResults()
    {
        lock (_lockObject)
        {
            return _fragmentResults.Where(r => !r.Success).ToList();
        }
    }

    /// <summary>
    /// Get the success rate for this shard execution.
    /// </summary>
    /// <returns>Success rate as a percentage (0.0 to 100.0).</returns>
    public double GetSuccessRate()
    {
        lock (_lockObject)
        {
            // Zero results return 0.0 instead of dividing by zero. e.g. 3 of 4 successful gives
            // 75.0.
            if (TotalFragmentCount == 0)
                return 0.0;

            return (double)SuccessfulFragmentCount / TotalFragmentCount * 100.0;
        }
    }

    /// <summary>
    /// Get the average execution time for fragments.
    /// </summary>
    /// <returns>Average execution time.</returns>
    public TimeSpan GetAverageExecutionTime()
    {
        lock (_lockObject)
        {
            if (TotalFragmentCount == 0)
                return TimeSpan.Zero;

            // Averages per-fragment times, not TotalExecutionTime. e.g. 100 ms and 300 ms give 200
            // ms.
            var totalMilliseconds = _fragmentResults.Sum(r => r.ExecutionTime.TotalMilliseconds);
            return TimeSpan.FromMilliseconds(totalMilliseconds / TotalFragmentCount);
        }
    }

    /// <summary>
    /// Get the slowest fragment execution time.
    /// </summary>
    /// <returns>Slowest execution time.</returns>
    public TimeSpan GetSlowestExecutionTime()
    {
        lock (_lockObject)
        {
            // Max throws on an empty sequence, hence the zero-count guard.
            if (TotalFragmentCount == 0)
                return TimeSpan.Zero;

            return _fragmentResults.Max(r => r.ExecutionTime);
        }
    }

    /// <summary>
    /// Get the fastest fragment execution time.
    /// </summary>
    /// <returns>Fastest execution time.</returns>
    public TimeSpan GetFastestExecutionTime()
    {
        lock (_lockObject)
        {
            // Min throws on an empty sequence, hence the zero-count guard.
            if (TotalFragmentCount == 0)
                return TimeSpan.Zero;

            return _fragmentResults.Min(r => r.ExecutionTime);
        }
    }
}
