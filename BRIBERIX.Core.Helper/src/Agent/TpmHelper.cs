/*
 * Reports whether a TPM is present by querying the Win32_Tpm WMI class in its security namespace;
 * at least one returned instance means true.
 */
using BRIBERIX.Core.Helper.Logging;
using System;
using System.Management;

namespace BRIBERIX.Core.Helper.Agent;

public class TPMHelper {
   public static bool IsTpmSupported() {
      try {
         // Query the Win32_Tpm WMI class in the appropriate namespace
         using (var searcher = new ManagementObjectSearcher(@"root\CIMv2\Security\MicrosoftTpm", "SELECT * FROM Win32_Tpm")) {
            ManagementObjectCollection collection = searcher.Get();

            // Check if any TPM data is returned
            if (collection.Count > 0) {
               LoggingHelper<TPMHelper>.LogInformation("TPM is supported and detected.", true);
               return true;
            }
         }
      }
      catch (ManagementException mex) {
         LoggingHelper<TPMHelper>.LogWarning("Error checking TPM support: " + mex.Message, true);
      }
      catch (Exception ex) {
         LoggingHelper<TPMHelper>.LogWarning("Unexpected error checking TPM support: " + ex.Message, true);
      }

      // Reached both when the query returns nothing and after either caught exception, so every
      // false result logs this warning.
      LoggingHelper<TPMHelper>.LogWarning("TPM is not supported or could not be detected.", true);
      return false;
   }
}
