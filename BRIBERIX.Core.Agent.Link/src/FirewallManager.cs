/*
 * Gives the running program allow rules in the Windows firewall by invoking netsh. AddFirewallRule
 * asks FirewallRuleExists whether an inbound and an outbound rule with the given name are present,
 * and adds whichever is missing. Both the check and the add start a hidden netsh process; only the
 * check reads its output. Errors at every level are logged and swallowed, so callers never see an
 * exception.
 */
using BRIBERIX.Core.Helper.Logging;
using System.Diagnostics;

namespace BRIBERIX.Core.Agent.Link
{
    public class FirewallManager
    {
        /// <summary>
        /// Checking before adding keeps repeated calls, such as one at every start-up, from
        /// creating several rules with the same name.
        /// </summary>
        public void AddFirewallRule(string applicationPath, string ruleName)
        {
            try
            {
                // Add inbound rule if it doesn't exist
                if (!FirewallRuleExists(ruleName, "in"))
                {
                    // The rule name and program path are wrapped in quotes so that values
                    // containing spaces reach netsh as single arguments.
                    string inboundArgs = $"advfirewall firewall add rule name=\"{ruleName}\" dir=in action=allow program=\"{applicationPath}\" enable=yes";
                    ExecuteNetshCommand(inboundArgs);
                }

                // Add outbound rule if it doesn't exist
                if (!FirewallRuleExists(ruleName + " Outbound", "out"))
                {
                    // The outbound rule carries a " Outbound" suffix, and the check above uses the
                    // same suffixed name. For ruleName "BRIBERIX Agent Link" it looks for, and if
                    // absent adds, "BRIBERIX Agent Link Outbound".
                    string outboundArgs = $"advfirewall firewall add rule name=\"{ruleName} Outbound\" dir=out action=allow program=\"{applicationPath}\" enable=yes";
                    ExecuteNetshCommand(outboundArgs);
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<FirewallManager>.LogError($"Error adding firewall rule: {ex.Message}");
            }
        }

        /// <summary>
        /// Any output containing the text "Rule Name" counts as a match. If netsh cannot be run,
        /// the empty string from ExecuteNetshCommandWithResult yields false, so AddFirewallRule
        /// goes on to attempt the add.
        /// </summary>
        private bool FirewallRuleExists(string ruleName, string direction)
        {
            try
            {
                string args = $"advfirewall firewall show rule name=\"{ruleName}\" dir={direction}";
                string result = ExecuteNetshCommandWithResult(args);
                return result.Contains("Rule Name");
            }
            catch (Exception ex)
            {
                LoggingHelper<FirewallManager>.LogError($"Error checking firewall rule: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Runs netsh with no window and blocks until it exits. Only exceptions from starting or
        /// waiting are logged; the process's exit code plays no part.
        /// </summary>
        private void ExecuteNetshCommand(string command)
        {
            try
            {
                Process process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "netsh",
                        Arguments = command,
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    }
                };

                process.Start();
                process.WaitForExit();
            }
            catch (Exception ex)
            {
                LoggingHelper<FirewallManager>.LogError($"Error executing netsh command: {ex.Message}");
            }
        }

        private string ExecuteNetshCommandWithResult(string command)
        {
            try
            {
                Process process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "netsh",
                        Arguments = command,
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    }
                };

                process.Start();
                // Standard output is read to the end before WaitForExit so the child cannot stall
                // on a full output pipe while this side waits for it.
                string result = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return result;
            }
            catch (Exception ex)
            {
                LoggingHelper<FirewallManager>.LogError($"Error executing netsh command: {ex.Message}");
                // An empty result on failure makes FirewallRuleExists report the rule as missing.
                return string.Empty;
            }
        }
    }
}
