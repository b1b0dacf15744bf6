/*
 * Runs a simulated compliance check for one contract as a job fragment. ExecuteAsync reads
 * contract_id, compliance_type and consumed_records from the context's shared data.
 * AnalyzeCompliance then waits a delay scaled by the record count and dispatches on the lowercased
 * type to one of five branch methods. Each branch derives a violation count by integer division of
 * the record count, and a score of one minus the violation share. ExecuteAsync copies these into
 * the result's output data and reports failures through Success and ErrorMessage rather than by
 * throwing, while SendResultToCaller separately posts an already serialized result to another
 * agent.
 */
using BRIBERIX.Core.Agent.Runtime.JobFragments;
using BRIBERIX.Core.Helper.Logging;

namespace BRIBERIX.Core.Agent.Jobs.GENERAL.Fragments
{
    /// <summary>
    /// Fragment that performs compliance analysis on contract data
    /// Sample fragment implementation demonstrating distributed metadata processing
    /// </summary>
    public class ComplianceAnalysisFragment : IJobFragment
    {
        /// <summary>
        /// Replaced in the constructor by a generated id; the public setter still lets a caller
        /// assign its own.
        /// </summary>
        public string FragmentId { get; set; } = string.Empty;
        public FragmentType Type => FragmentType.Computational;
        public string ParentJobId { get; set; } = string.Empty;

        public ComplianceAnalysisFragment()
        {
            // The N format gives the GUID as 32 hex digits with no hyphens, so each instance gets
            // an id of compliance_analysis_ followed by those digits.
            FragmentId = $"compliance_analysis_{Guid.NewGuid():N}";
        }

        /// <summary>
        /// The result starts as a failure and turns successful only when the analysis reports
        /// success, so every early return below leaves Success false with an ErrorMessage.
        /// Exceptions from context access or logging are caught at the end and returned as an
        /// ErrorMessage instead of propagating.
        /// </summary>
        public async Task<FragmentResult> ExecuteAsync(FragmentContext context)
        {
            var result = new FragmentResult { FragmentId = FragmentId, Success = false };

            try
            {
                LoggingHelper<ComplianceAnalysisFragment>.LogInformation($"Starting compliance analysis fragment {FragmentId}", false);

                // Cancellation is checked only here; the delays inside AnalyzeCompliance are not
                // given the token, so a cancel that arrives later lets the analysis run to
                // completion.
                if (context.CancellationToken.IsCancellationRequested)
                {
                    result.ErrorMessage = "Fragment execution was cancelled";
                    return result;
                }

                // Get shared data from context
                var contractId = context.GetSharedData<string>("contract_id") ?? "";
                // A missing compliance_type selects the DOT branch, and a missing consumed_records
                // gives 0, which leads to the NaN case handled below.
                var complianceType = context.GetSharedData<string>("compliance_type") ?? "dot_regulations";
                var consumedRecords = context.GetSharedData<int>("consumed_records", 0);

                // Mirrors the check in CanExecuteAsync, so a run without that pre-check still
                // returns a failure with a message.
                if (string.IsNullOrEmpty(contractId))
                {
                    result.ErrorMessage = "Contract ID is required for compliance analysis";
                    return result;
                }

                LoggingHelper<ComplianceAnalysisFragment>.LogInformation($"Analyzing compliance for contract {contractId}, type: {complianceType}, records: {consumedRecords}", false);

                // Simulate compliance analysis processing
                var analysisResult = await AnalyzeCompliance(contractId, complianceType, consumedRecords);
                // With no records the branches compute 0/0 (NaN); no records means no violations.
                if (double.IsNaN(analysisResult.ComplianceScore))
                    analysisResult.ComplianceScore = 1.0;

                // Output data is filled whether or not the analysis succeeded, so consumers should
                // check Success before relying on violations_found and compliance_score.
                result.Success = analysisResult.Success;
                result.OutputData["analysis_result"] = analysisResult;
                result.OutputData["contract_id"] = contractId;
                result.OutputData["compliance_type"] = complianceType;
                result.OutputData["violations_found"] = analysisResult.ViolationsFound;
                result.OutputData["compliance_score"] = analysisResult.ComplianceScore;

                if (!analysisResult.Success)
                {
                    result.ErrorMessage = analysisResult.Message;
                }

                LoggingHelper<ComplianceAnalysisFragment>.LogInformation($"Compliance analysis fragment {FragmentId} completed with result: {analysisResult.Success}", false);
            }
            catch (Exception ex)
            {
                LoggingHelper<ComplianceAnalysisFragment>.LogError($"Error in compliance analysis fragment {FragmentId}: {ex.Message}", false);
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Only contract_id is checked, because compliance_type and consumed_records have defaults
        /// in ExecuteAsync and their absence never blocks execution.
        /// </summary>
        public async Task<bool> CanExecuteAsync(FragmentContext context)
        {
            // Check if we have the necessary data to perform analysis
            var contractId = context.GetSharedData<string>("contract_id");
            await Task.Delay(1); // Prevent warning about async method without await
            return !string.IsNullOrEmpty(contractId);
        }

        public bool CanExecuteOnAgent(string agentHash)
        {
            // This fragment can be executed on any agent
            return true;
        }

        /// <summary>
        /// Posts an already serialized result to the agent identified by callerHash. A null or
        /// empty hash means there is no one to reply to, and the method returns without sending.
        /// The send is waited on synchronously, so this call blocks until the HTTP helper's task
        /// finishes. Any failure is logged and not rethrown.
        /// </summary>
        public void SendResultToCaller(string jsonResult, string? callerHash = null)
        {
            if (string.IsNullOrEmpty(callerHash))
                return;

            try
            {
                LoggingHelper<ComplianceAnalysisFragment>.LogInformation($"Sending compliance analysis results to caller {callerHash}", false);

                Helper.Http.HttpHelper.Send(new Helper.Agent.SendAgentMessageRequest
                {
                    AgentHash = callerHash,
                    Message = jsonResult,
                    Caller = "ComplianceAnalysisFragment",
                    Level = 0,
                    Method = "SendResultToCaller"
                }).Wait();
            }
            catch (Exception e)
            {
                LoggingHelper<ComplianceAnalysisFragment>.LogError($"Error sending results to caller {callerHash}: {e.Message}", false);
            }
        }

        /// <summary>
        /// Performs the actual compliance analysis
        /// </summary>
        private async Task<AnalysisResult> AnalyzeCompliance(string contractId, string complianceType, int recordCount)
        {
            // Any exception from the delay or a branch is turned into a failed result below, which
            // keeps the exception message and the requested type.
            try
            {
                LoggingHelper<ComplianceAnalysisFragment>.LogInformation($"Analyzing compliance for contract {contractId}, type: {complianceType}", false);

                // Simulate analysis time based on record count
                var analysisTime = Math.Max(100, recordCount * 20);
                // The wait is 20 ms per record with a 100 ms floor, before the branch's own 50 ms:
                // 3 records wait 100 ms and 50 records wait 1000 ms. The switch lowercases the
                // type, so DOT_Regulations picks the DOT branch. Any unmatched type, including an
                // empty one, falls to the generic branch.
                await Task.Delay(analysisTime);

                // Perform analysis based on compliance type
                return complianceType.ToLower() switch
                {
                    "dot_regulations" => await AnalyzeDOTCompliance(contractId, recordCount),
                    "weight_limits" => await AnalyzeWeightLimits(contractId, recordCount),
                    "environmental" => await AnalyzeEnvironmentalCompliance(contractId, recordCount),
                    "safety_standards" => await AnalyzeSafetyStandards(contractId, recordCount),
                    _ => await AnalyzeGenericCompliance(contractId, recordCount)
                };
            }
            catch (Exception ex)
            {
                LoggingHelper<ComplianceAnalysisFragment>.LogError($"Error during compliance analysis: {ex.Message}", false);
                // This failure result uses score 0.0 rather than NaN, so the NaN replacement in
                // ExecuteAsync does not touch it. ComplianceType echoes the requested type as
                // given, while the branch results use fixed lowercase names.
                return new AnalysisResult
                {
                    Success = false,
                    Message = $"Compliance analysis failed: {ex.Message}",
                    ViolationsFound = 0,
                    ComplianceScore = 0.0,
                    ComplianceType = complianceType
                };
            }
        }

        /// <summary>
        /// Analyzes DOT compliance
        /// </summary>
        private async Task<AnalysisResult> AnalyzeDOTCompliance(string contractId, int recordCount)
        {
            await Task.Delay(50); // Simulate analysis

            LoggingHelper<ComplianceAnalysisFragment>.LogInformation($"Analyzing DOT compliance for contract {contractId}", false);

            // Simulate compliance results
            var violations = Math.Max(0, recordCount / 10); // 10% violation rate
            // With recordCount 0 this is 0/0, which gives NaN (ExecuteAsync reports it as 1).
            // Example: 50 records gives 5 violations and score 0.9.
            var score = Math.Max(0.0, 1.0 - (double)violations / recordCount);

            return new AnalysisResult
            {
                Success = true,
                Message = "DOT compliance analysis completed successfully",
                ViolationsFound = violations,
                ComplianceScore = score,
                ComplianceType = "dot_regulations"
            };
        }

        /// <summary>
        /// Analyzes weight limit compliance
        /// </summary>
        private async Task<AnalysisResult> AnalyzeWeightLimits(string contractId, int recordCount)
        {
            await Task.Delay(50); // Simulate analysis

            LoggingHelper<ComplianceAnalysisFragment>.LogInformation($"Analyzing weight limit compliance for contract {contractId}", false);

            // Simulate compliance results
            var violations = Math.Max(0, recordCount / 20); // 5% violation rate
            // Example: 50 records gives 50 / 20 = 2 violations and a score of 0.96. Under 20
            // records, integer division yields 0 violations and a score of 1.0.
            var score = Math.Max(0.0, 1.0 - (double)violations / recordCount);

            return new AnalysisResult
            {
                Success = true,
                Message = "Weight limit compliance analysis completed successfully",
                ViolationsFound = violations,
                ComplianceScore = score,
                ComplianceType = "weight_limits"
            };
        }

        /// <summary>
        /// Analyzes environmental compliance
        /// </summary>
        private async Task<AnalysisResult> AnalyzeEnvironmentalCompliance(string contractId, int recordCount)
        {
            await Task.Delay(50); // Simulate analysis

            LoggingHelper<ComplianceAnalysisFragment>.LogInformation($"Analyzing environmental compliance for contract {contractId}", false);

            // Simulate compliance results
            var violations = Math.Max(0, recordCount / 15); // ~7% violation rate
            // Example: 50 records gives 50 / 15 = 3 violations and a score of 0.94. With 14 or
            // fewer records the count is 0.
            var score = Math.Max(0.0, 1.0 - (double)violations / recordCount);

            return new AnalysisResult
            {
                Success = true,
                Message = "Environmental compliance analysis completed successfully",
                ViolationsFound = violations,
                ComplianceScore = score,
                ComplianceType = "environmental"
            };
        }

        /// <summary>
        /// Analyzes safety standards compliance
        /// </summary>
        private async Task<AnalysisResult> AnalyzeSafetyStandards(string contractId, int recordCount)
        {
            await Task.Delay(50); // Simulate analysis

            LoggingHelper<ComplianceAnalysisFragment>.LogInformation($"Analyzing safety standards compliance for contract {contractId}", false);

            // Simulate compliance results
            var violations = Math.Max(0, recordCount / 25); // 4% violation rate
            // Example: 50 records gives 50 / 25 = 2 violations and a score of 0.96. With 0 records
            // the division is 0/0, as in the other branches.
            var score = Math.Max(0.0, 1.0 - (double)violations / recordCount);

            return new AnalysisResult
            {
                Success = true,
                Message = "Safety standards compliance analysis completed successfully",
                ViolationsFound = violations,
                ComplianceScore = score,
                ComplianceType = "safety_standards"
            };
        }

        /// <summary>
        /// Analyzes generic compliance
        /// </summary>
        private async Task<AnalysisResult> AnalyzeGenericCompliance(string contractId, int recordCount)
        {
            await Task.Delay(50); // Simulate analysis

            LoggingHelper<ComplianceAnalysisFragment>.LogInformation($"Analyzing generic compliance for contract {contractId}", false);

            // Simulate compliance results
            var violations = Math.Max(0, recordCount / 12); // ~8% violation rate
            // Example: 50 records gives 50 / 12 = 4 violations and a score of 0.92. Unknown or
            // empty compliance types end up here and are reported as generic.
            var score = Math.Max(0.0, 1.0 - (double)violations / recordCount);

            return new AnalysisResult
            {
                Success = true,
                Message = "Generic compliance analysis completed successfully",
                ViolationsFound = violations,
                ComplianceScore = score,
                ComplianceType = "generic"
            };
        }

        /// <summary>
        /// Analysis result data structure
        /// </summary>
        private class AnalysisResult
        {
            /// <summary>
            /// False only on the exception path in AnalyzeCompliance; every branch method sets it
            /// true.
            /// </summary>
            public bool Success { get; set; }
            public string Message { get; set; } = string.Empty;
            public int ViolationsFound { get; set; }
            /// <summary>
            /// Lies between 0 and 1 for positive record counts. It is NaN when a branch divided by
            /// zero records, until ExecuteAsync replaces it with 1.
            /// </summary>
            public double ComplianceScore { get; set; }
            public string ComplianceType { get; set; } = string.Empty;
        }
    }
}
