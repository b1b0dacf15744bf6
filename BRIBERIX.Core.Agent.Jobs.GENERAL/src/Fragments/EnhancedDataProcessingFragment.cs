/*
 * Runs a simulated processing step inside a job. ExecuteAsync reads the data type, processing mode
 * and input from the context's shared data and hands them to PerformEnhancedProcessing. That
 * method waits for a delay set by the mode, then routes to one of four per-type handlers. Each
 * handler waits 25 ms, logs, and reports a count of 1 without reading the input. ExecuteAsync
 * copies the outcome into a FragmentResult. CanExecuteAsync gates execution on a non-empty data
 * type, and SendResultToCaller forwards a finished JSON result to another agent over HTTP.
 */
using BRIBERIX.Core.Agent.Runtime.JobFragments;
using BRIBERIX.Core.Helper.Agent;
using BRIBERIX.Core.Helper.Http;
using BRIBERIX.Core.Helper.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace BRIBERIX.Core.Agent.Jobs.GENERAL.Fragments
{
    /// <summary>
    /// Enhanced data processing fragment that demonstrates fragment coordination
    /// and execution sequence for lab group testing
    /// </summary>
    public class EnhancedDataProcessingFragment : IJobFragment
    {
        public FragmentType Type => FragmentType.Process;
        public string FragmentId { get; set; } = string.Empty;
        public string ParentJobId { get; set; } = string.Empty;

        public EnhancedDataProcessingFragment()
        {
            // The Guid "N" format gives 32 hex digits without hyphens, so each instance gets its
            // own distinct id under the enhanced_data_processing_ prefix.
            FragmentId = $"enhanced_data_processing_{Guid.NewGuid():N}";
        }

        public async Task<FragmentResult> ExecuteAsync(FragmentContext context)
        {
            // Starts as a failure so that the cancellation return and the catch block both report
            // Success false without having to set it again.
            var result = new FragmentResult
            {
                FragmentId = FragmentId,
                Success = false
            };

            try
            {
                LoggingHelper<EnhancedDataProcessingFragment>.LogInformation($"Starting enhanced data processing fragment {FragmentId}");

                // Check cancellation token
                if (context.CancellationToken.IsCancellationRequested)
                {
                    // Cancellation is checked only once, before any work; the delays awaited later
                    // run without observing the token.
                    result.ErrorMessage = "Fragment execution was cancelled";
                    return result;
                }

                // Get shared data from context
                var dataType = context.GetSharedData<string>("data_type") ?? "unknown";
                // Missing keys fall back to unknown and standard, so execution goes on even when
                // CanExecuteAsync would have refused it; an unknown type is routed to the generic
                // handler.
                var processingMode = context.GetSharedData<string>("processing_mode") ?? "standard";
                // May be null; it is passed down to the handlers, none of which reads it.
                var inputData = context.GetSharedData<object>("input_data");

                LoggingHelper<EnhancedDataProcessingFragment>.LogInformation($"Processing data type: {dataType}, mode: {processingMode}");

                // Perform enhanced data processing
                var processingResult = await PerformEnhancedProcessing(dataType, processingMode, inputData);

                // Set result
                result.Success = processingResult.Success;
                // The whole ProcessingResult object is stored alongside flat copies of its fields,
                // so consumers can read either form.
                result.OutputData["processing_result"] = processingResult;
                result.OutputData["data_type"] = dataType;
                result.OutputData["processing_mode"] = processingMode;
                result.OutputData["processed_count"] = processingResult.ProcessedCount;

                if (!processingResult.Success)
                {
                    result.ErrorMessage = processingResult.Message;
                }

                LoggingHelper<EnhancedDataProcessingFragment>.LogInformation($"Enhanced data processing fragment {FragmentId} completed with result: {processingResult.Success}");
            }
            catch (Exception ex)
            {
                LoggingHelper<EnhancedDataProcessingFragment>.LogError($"Error in enhanced data processing fragment {FragmentId}: {ex.Message}");
                // Only exceptions thrown outside PerformEnhancedProcessing land here, because that
                // method catches its own failures and returns a failed result instead.
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Returns true only when a non-empty data_type is present in shared data; the
        /// one-millisecond delay makes the check asynchronous and has no other effect.
        /// </summary>
        public async Task<bool> CanExecuteAsync(FragmentContext context)
        {
            // Check if we have the required data to process
            var dataType = context.GetSharedData<string>("data_type");
            
            // Simulate some processing time for condition check
            await Task.Delay(1);
            
            // For testing purposes, always allow execution if data_type is provided
            return !string.IsNullOrEmpty(dataType);
        }

        /// <summary>
        /// Places no restriction on the agent hash; every agent is accepted.
        /// </summary>
        public bool CanExecuteOnAgent(string agentHash)
        {
            // Accept execution on any agent for testing purposes
            return true;
        }

        public void SendResultToCaller(string jsonResult, string callerHash = null)
        {
            // Without a caller hash there is no target agent, so nothing is sent.
            if (string.IsNullOrEmpty(callerHash)) return;

            try
            {
                LoggingHelper<EnhancedDataProcessingFragment>.LogInformation($"Sending enhanced data processing results to caller {callerHash}");
                
                // Wait blocks the calling thread until the HTTP send finishes; a failure surfaces
                // here as an exception that the catch below logs and does not rethrow.
                HttpHelper.Send(new SendAgentMessageRequest
                {
                    AgentHash = callerHash,
                    Message = jsonResult,
                    Caller = "EnhancedDataProcessingFragment",
                    Level = 0,
                    Method = "SendResultToCaller"
                }).Wait();
            }
            catch (Exception e)
            {
                LoggingHelper<EnhancedDataProcessingFragment>.LogError($"Error sending results to caller {callerHash}: {e.Message}");
            }
        }

        /// <summary>
        /// Performs the actual data processing based on data type and processing mode
        /// </summary>
        private async Task<ProcessingResult> PerformEnhancedProcessing(string dataType, string processingMode, object? inputData)
        {
            try
            {
                LoggingHelper<EnhancedDataProcessingFragment>.LogInformation($"Performing enhanced processing for data type {dataType} in {processingMode} mode");

                // Simulate processing time based on mode
                var processingTime = processingMode.ToLower() switch
                {
                    "fast" => 50,
                    "standard" => 100,
                    "thorough" => 200,
                    _ => 100
                };

                // The mode table, matched after lower-casing, gives fast 50 ms, standard 100 ms,
                // thorough 200 ms and anything else 100 ms. With mode Thorough and type
                // sensor_data, the call therefore waits about 200 + 25 = 225 ms.
                await Task.Delay(processingTime);

                // Simulate different processing based on data type
                var processedCount = dataType.ToLower() switch
                {
                    "scale_data" => await ProcessScaleData(inputData),
                    "contract_data" => await ProcessContractData(inputData),
                    "sensor_data" => await ProcessSensorData(inputData),
                    _ => await ProcessGenericData(inputData)
                };

                // Success is reported whenever no handler throws, and ProcessedCount is whatever
                // the chosen handler returned.
                return new ProcessingResult
                {
                    Success = true,
                    Message = $"Enhanced processing completed successfully for {dataType}",
                    ProcessedCount = processedCount,
                    ProcessingMode = processingMode
                };
            }
            catch (Exception ex)
            {
                LoggingHelper<EnhancedDataProcessingFragment>.LogError($"Error during enhanced processing: {ex.Message}");
                // A failure keeps the requested mode but reports zero processed items, and its
                // message becomes the FragmentResult's ErrorMessage in ExecuteAsync.
                return new ProcessingResult
                {
                    Success = false,
                    Message = $"Processing failed: {ex.Message}",
                    ProcessedCount = 0,
                    ProcessingMode = processingMode
                };
            }
        }

        private async Task<int> ProcessScaleData(object? inputData)
        {
            // Simulate scale data processing
            await Task.Delay(25);
            LoggingHelper<EnhancedDataProcessingFragment>.LogInformation("Processing scale data with enhanced algorithms");
            // This 1 becomes ProcessedCount and therefore the processed_count output entry; the
            // other three handlers return the same value.
            return 1; // Simulated processed count
        }

        private async Task<int> ProcessContractData(object? inputData)
        {
            // Simulate contract data processing
            await Task.Delay(25);
            LoggingHelper<EnhancedDataProcessingFragment>.LogInformation("Processing contract data with enhanced validation");
            return 1; // Simulated processed count
        }

        private async Task<int> ProcessSensorData(object? inputData)
        {
            // Simulate sensor data processing
            await Task.Delay(25);
            LoggingHelper<EnhancedDataProcessingFragment>.LogInformation("Processing sensor data with enhanced filtering");
            return 1; // Simulated processed count
        }

        private async Task<int> ProcessGenericData(object? inputData)
        {
            // Simulate generic data processing
            await Task.Delay(25);
            LoggingHelper<EnhancedDataProcessingFragment>.LogInformation("Processing generic data with standard algorithms");
            return 1; // Simulated processed count
        }

        /// <summary>
        /// Private carrier between PerformEnhancedProcessing and ExecuteAsync; code outside this
        /// class that reads processing_result from OutputData sees it only as an object.
        /// </summary>
        private class ProcessingResult
        {
            public bool Success { get; set; }
            public string Message { get; set; } = string.Empty;
            public int ProcessedCount { get; set; }
            public string ProcessingMode { get; set; } = string.Empty;
        }
    }
}
