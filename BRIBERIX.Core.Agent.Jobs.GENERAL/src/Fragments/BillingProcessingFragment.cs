/*
 * Computes a billing amount for one contract from values that earlier steps placed in the
 * fragment's shared context. ExecuteAsync reads contract_id, billing_type, consumed_records and
 * compliance_score and rejects a missing contract. It passes the remaining values to
 * ProcessBilling, which waits a simulated processing time and then picks one of five rate methods
 * by billing type. Each rate method returns a BillingResult with the amount rounded to two
 * decimals. ExecuteAsync copies that result into OutputData and turns a failed result's Message
 * into the fragment's ErrorMessage. SendResultToCaller is called separately from execution and
 * posts a JSON string to another agent when a caller hash is given.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using BRIBERIX.Core.Agent.Runtime.JobFragments;
using BRIBERIX.Core.Helper.Logging;
using BRIBERIX.Core.Helper.Http;
using BRIBERIX.Core.Helper.Agent;

namespace BRIBERIX.Core.Agent.Jobs.GENERAL.Fragments
{
    /// <summary>
    /// Billing processing fragment - handles billing calculations and charge processing
    /// </summary>
    public class BillingProcessingFragment : IJobFragment
    {
        public FragmentType Type => FragmentType.Local;

        /// <summary>
        /// The setter is public, so a caller may replace the id that the constructor generates.
        /// </summary>
        public string FragmentId { get; set; } = string.Empty;
        public string ParentJobId { get; set; } = string.Empty;

        public BillingProcessingFragment()
        {
            // The "N" Guid format gives 32 hex digits without hyphens, so each instance gets a
            // distinct id.
            FragmentId = $"billing_processing_{Guid.NewGuid():N}";
        }

        /// <summary>
        /// Execute the billing processing task
        /// </summary>
        public async Task<FragmentResult> ExecuteAsync(FragmentContext context)
        {
            // Starts as a failure, so the cancellation and missing-contract returns report Success
            // = false without further changes.
            var result = new FragmentResult
            {
                FragmentId = FragmentId,
                Success = false
            };

            try
            {
                LoggingHelper<BillingProcessingFragment>.LogInformation($"Starting billing processing fragment {FragmentId}");

                // Cancellation is checked only once; a cancel that arrives during ProcessBilling's
                // delays does not stop it.
                if (context.CancellationToken.IsCancellationRequested)
                {
                    result.ErrorMessage = "Fragment execution was cancelled";
                    return result;
                }

                // Get contract and consumption data from context
                var contractId = context.GetSharedData<string>("contract_id", null) ?? "";
                // A missing billing type falls back to weight-based pricing. This means
                // ProcessBilling never receives null, which matters because it calls ToLower.
                var billingType = context.GetSharedData<string>("billing_type", null) ?? "weight_based";
                // A missing record count reads as 0, which produces a 0.00 amount and the minimum
                // 100 ms delay.
                var consumedRecords = context.GetSharedData<int>("consumed_records", 0);
                // A missing score reads as 0.0, which gives the lowest multiplier in every
                // score-adjusted method. For example, weight-based pricing is then multiplied by
                // 0.9 and compliance-adjusted pricing by 0.5.
                var complianceScore = context.GetSharedData<double>("compliance_score", 0.0);

                // This check repeats the one in CanExecuteAsync, so the fragment still fails
                // cleanly if it runs without that pre-check.
                if (string.IsNullOrEmpty(contractId))
                {
                    result.ErrorMessage = "Contract ID is required for billing processing";
                    return result;
                }

                LoggingHelper<BillingProcessingFragment>.LogInformation($"Processing billing for contract {contractId}, type: {billingType}, records: {consumedRecords}");

                // Process billing calculation
                var billingResult = await ProcessBilling(contractId, billingType, consumedRecords, complianceScore);

                // Success follows the billing outcome, not just the absence of an exception.
                // ProcessBilling reports its own errors as a failed result instead of throwing.
                result.Success = billingResult.Success;
                result.OutputData["billing_result"] = billingResult;
                result.OutputData["contract_id"] = contractId;
                result.OutputData["billing_type"] = billingType;
                result.OutputData["total_amount"] = billingResult.TotalAmount;
                // The whole BillingResult object is stored along with its separate fields; its
                // type is private, so other code sees it only as an object.
                result.OutputData["billing_records"] = billingResult.BillingRecords;

                // A failed billing result still fills every OutputData key, with a zero amount and
                // zero records, and also sets the error message.
                if (!billingResult.Success)
                {
                    result.ErrorMessage = billingResult.Message;
                }

                LoggingHelper<BillingProcessingFragment>.LogInformation($"Billing processing fragment {FragmentId} completed with result: {billingResult.Success}");
            }
            catch (Exception ex)
            {
                LoggingHelper<BillingProcessingFragment>.LogError($"Error in billing processing fragment {FragmentId}: {ex.Message}");
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Check if this fragment can be executed
        /// </summary>
        public async Task<bool> CanExecuteAsync(FragmentContext context)
        {
            // Check if we have the required contract ID to process
            var contractId = context.GetSharedData<string>("contract_id", null);

            // The contract id is read before the token delay; the method returns true only for a
            // non-empty id, the same rule ExecuteAsync applies.
            await Task.Delay(1); // Make it properly async
            return !string.IsNullOrEmpty(contractId);
        }

        /// <summary>
        /// Check if this fragment can be executed on a specific agent
        /// </summary>
        public bool CanExecuteOnAgent(string agentHash)
        {
            // This fragment can be executed on any agent (pure computation)
            return true;
        }

        /// <summary>
        /// Send the results back to the caller agent
        /// </summary>
        public void SendResultToCaller(string jsonResult, string callerHash = null)
        {
            // Without a caller hash the method does nothing and sends no message.
            if (string.IsNullOrEmpty(callerHash)) return;

            // Wait blocks the calling thread until the send finishes. Any failure is caught and
            // logged, so this method never throws.
            try
            {
                LoggingHelper<BillingProcessingFragment>.LogInformation($"Sending billing processing results to caller {callerHash}");

                // Send result back to caller using existing communication system
                HttpHelper.Send(new SendAgentMessageRequest
                {
                    AgentHash = callerHash,
                    Message = jsonResult,
                    Caller = "BillingProcessingFragment",
                    Level = 0,
                    Method = "SendResultToCaller"
                }).Wait();
            }
            catch (Exception ex)
            {
                LoggingHelper<BillingProcessingFragment>.LogError($"Error sending results to caller {callerHash}: {ex.Message}");
            }
        }

        /// <summary>
        /// Process billing calculation for the contract
        /// </summary>
        private async Task<BillingResult> ProcessBilling(string contractId, string billingType, int recordCount, double complianceScore)
        {
            try
            {
                LoggingHelper<BillingProcessingFragment>.LogInformation($"Processing billing for contract {contractId}, type: {billingType}");

                // Simulate processing time
                var processingTime = Math.Max(100, recordCount * 15); // 15ms per record minimum 100ms
                // The delay scales with record count but never goes below 100 ms. For example, 4
                // records give 60 ms, raised to 100 ms, and 20 records give 300 ms.
                await Task.Delay(processingTime);

                // Matching is case-insensitive, so "Time_Based" selects time-based pricing. Any
                // unrecognized type falls through to standard pricing.
                var result = billingType.ToLower() switch
                {
                    "weight_based" => await ProcessWeightBasedBilling(contractId, recordCount, complianceScore),
                    "time_based" => await ProcessTimeBasedBilling(contractId, recordCount, complianceScore),
                    "transaction_based" => await ProcessTransactionBasedBilling(contractId, recordCount, complianceScore),
                    "compliance_adjusted" => await ProcessComplianceAdjustedBilling(contractId, recordCount, complianceScore),
                    _ => await ProcessStandardBilling(contractId, recordCount, complianceScore)
                };

                return result;
            }
            catch (Exception ex)
            {
                LoggingHelper<BillingProcessingFragment>.LogError($"Error during billing processing: {ex.Message}");
                // Exceptions become a failed result that keeps the requested billing type, so
                // ExecuteAsync reports the message instead of entering its own catch.
                return new BillingResult
                {
                    Success = false,
                    Message = $"Billing processing failed: {ex.Message}",
                    TotalAmount = 0.0m,
                    BillingRecords = 0,
                    BillingType = billingType
                };
            }
        }

        /// <summary>
        /// Process weight-based billing
        /// </summary>
        private async Task<BillingResult> ProcessWeightBasedBilling(string contractId, int recordCount, double complianceScore)
        {
            await Task.Delay(50);

            LoggingHelper<BillingProcessingFragment>.LogInformation($"Processing weight-based billing for contract {contractId}");

            // Simulate weight-based billing calculation
            var baseRate = 0.50m; // $0.50 per record
            // Example: 100 records at 0.50 give 50.00 before the score adjustment.
            var totalAmount = recordCount * baseRate;

            // Apply compliance adjustment
            var complianceAdjustment = 1.0 + ((complianceScore - 0.5) * 0.2); // ±10% based on compliance
            // The factor is 1 + (score - 0.5) × 0.2. A score of 0.8 gives 1.06, so 50.00 becomes
            // 53.00; a score of 0 gives 0.9. Scores are not clamped, so values outside 0 to 1 push
            // the factor past ±10%.
            totalAmount = totalAmount * (decimal)complianceAdjustment;

            return new BillingResult
            {
                Success = true,
                Message = "Weight-based billing processed successfully",
                TotalAmount = Math.Round(totalAmount, 2),
                BillingRecords = recordCount,
                BillingType = "weight_based"
            };
        }

        /// <summary>
        /// Process time-based billing
        /// </summary>
        private async Task<BillingResult> ProcessTimeBasedBilling(string contractId, int recordCount, double complianceScore)
        {
            await Task.Delay(50);

            LoggingHelper<BillingProcessingFragment>.LogInformation($"Processing time-based billing for contract {contractId}");

            // Simulate time-based billing calculation
            var hourlyRate = 25.00m; // $25 per hour
            // Decimal division keeps fractions: 5 records give 0.5 hours, which is 12.50 at the
            // hourly rate.
            var estimatedHours = recordCount / 10.0m; // Assume 10 records per hour
            var totalAmount = estimatedHours * hourlyRate;

            // Apply compliance adjustment
            var complianceAdjustment = 1.0 + ((complianceScore - 0.5) * 0.15); // ±7.5% based on compliance
            // The factor is 1 + (score - 0.5) × 0.15. For 100 records (10 hours, 250.00), a score
            // of 0.8 gives 1.045 and a total of 261.25.
            totalAmount = totalAmount * (decimal)complianceAdjustment;

            return new BillingResult
            {
                Success = true,
                Message = "Time-based billing processed successfully",
                TotalAmount = Math.Round(totalAmount, 2),
                BillingRecords = recordCount,
                BillingType = "time_based"
            };
        }

        /// <summary>
        /// Process transaction-based billing
        /// </summary>
        private async Task<BillingResult> ProcessTransactionBasedBilling(string contractId, int recordCount, double complianceScore)
        {
            await Task.Delay(50);

            LoggingHelper<BillingProcessingFragment>.LogInformation($"Processing transaction-based billing for contract {contractId}");

            // Simulate transaction-based billing calculation
            var transactionFee = 2.00m; // $2.00 per transaction
            var totalAmount = recordCount * transactionFee;

            // Apply compliance adjustment
            var complianceAdjustment = 1.0 + ((complianceScore - 0.5) * 0.25); // ±12.5% based on compliance
            // The factor is 1 + (score - 0.5) × 0.25. For 100 records (200.00), a score of 0.8
            // gives 1.075 and a total of 215.00.
            totalAmount = totalAmount * (decimal)complianceAdjustment;

            return new BillingResult
            {
                Success = true,
                Message = "Transaction-based billing processed successfully",
                TotalAmount = Math.Round(totalAmount, 2),
                BillingRecords = recordCount,
                BillingType = "transaction_based"
            };
        }

        /// <summary>
        /// Process compliance-adjusted billing
        /// </summary>
        private async Task<BillingResult> ProcessComplianceAdjustedBilling(string contractId, int recordCount, double complianceScore)
        {
            await Task.Delay(50);

            LoggingHelper<BillingProcessingFragment>.LogInformation($"Processing compliance-adjusted billing for contract {contractId}");

            // Simulate compliance-based billing calculation
            var baseRate = 1.00m; // $1.00 per record
            var baseAmount = recordCount * baseRate;

            // Multiplier grows with the compliance score
            var complianceAdjustment = 0.5 + complianceScore; // 0.5x to 1.5x multiplier based on compliance
            // Example: 100 records and a score of 0.8 give 100.00 × 1.3 = 130.00. A score of 0
            // halves the base to 50.00.
            var totalAmount = baseAmount * (decimal)complianceAdjustment;

            return new BillingResult
            {
                Success = true,
                Message = "Compliance-adjusted billing processed successfully",
                TotalAmount = Math.Round(totalAmount, 2),
                BillingRecords = recordCount,
                BillingType = "compliance_adjusted"
            };
        }

        /// <summary>
        /// Process standard billing
        /// </summary>
        private async Task<BillingResult> ProcessStandardBilling(string contractId, int recordCount, double complianceScore)
        {
            await Task.Delay(50);

            LoggingHelper<BillingProcessingFragment>.LogInformation($"Processing standard billing for contract {contractId}");

            // Simulate standard billing calculation
            var standardRate = 0.75m; // $0.75 per record
            // The compliance score is ignored here: 100 records always cost 75.00.
            var totalAmount = recordCount * standardRate;

            // Math.Round on a decimal defaults to banker's rounding, so an exact midpoint such as
            // 0.125 rounds to 0.12.
            return new BillingResult
            {
                Success = true,
                Message = "Standard billing processed successfully",
                TotalAmount = Math.Round(totalAmount, 2),
                BillingRecords = recordCount,
                BillingType = "standard"
            };
        }

        /// <summary>
        /// Billing result data structure
        /// </summary>
        private class BillingResult
        {
            /// <summary>
            /// Success decides the fragment's Success, and Message becomes its ErrorMessage only
            /// when Success is false.
            /// </summary>
            public bool Success { get; set; }
            public string Message { get; set; } = string.Empty;
            public decimal TotalAmount { get; set; }
            public int BillingRecords { get; set; }
            /// <summary>
            /// Holds the name of the method that actually ran, so an unrecognized input type is
            /// reported as "standard".
            /// </summary>
            public string BillingType { get; set; } = string.Empty;
        }
    }
}
