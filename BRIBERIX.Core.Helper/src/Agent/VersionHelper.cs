/*
 * Both methods read the assembly containing this helper, not the host application, and return
 * errors as "Error: " text instead of throwing.
 */
using System;
using System.Reflection;

namespace BRIBERIX.Core.Helper.Agent;

public class VersionHelper {

   public static string GetRuntimeVersion() {
      try {
         return Assembly.GetExecutingAssembly().GetName().Version?.ToString();
      }
      catch (Exception e) {
         return "Error: " + e.Message;
      }
   }

   public static string GetRuntimeName() {
      try {
         return Assembly.GetExecutingAssembly()?.FullName;
      }
      catch (Exception e) {
         return "Error: " + e.Message;
      }
   }

}
