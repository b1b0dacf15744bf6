using BRIBERIX.Core.Helper.Logging;
using Microsoft.Win32.TaskScheduler;
using System;

namespace BRIBERIX.Core.Helper.Agent;

public class ServiceMonitor {

   /// <summary>
   /// Registers a scheduled task that checks the service every 30 minutes. Errors are logged, not
   /// thrown.
   /// </summary>
   public static void CreateServiceMonitorTask() {
      try {
         using (TaskService ts = new TaskService()) {
            // Ensure the target folder exists
            var folderName = "BRIBERIX Agent Test";
            // Reusing an existing folder keeps repeated calls from failing on folder creation.
            var folder = ts.RootFolder.SubFolders.Exists(folderName)
               ? ts.RootFolder.SubFolders[folderName]
               : ts.RootFolder.CreateFolder(folderName);

            // Create a new task definition and assign properties
            TaskDefinition td = ts.NewTask();
            // In the action, find exits nonzero when no line contains RUNNING, and only then does
            // || run sc start. A zero repetition duration makes the trigger repeat indefinitely.
            td.RegistrationInfo.Description = "Monitor BRIBERIX.Core.Agent.Test service and start it if stopped.";

            // Create a trigger that will execute the task every 30 minutes
            td.Triggers.Add(new TimeTrigger { Repetition = new RepetitionPattern(TimeSpan.FromMinutes(30), TimeSpan.Zero) });

            // Add an action that will launch the command-line tool
            td.Actions.Add(new ExecAction("cmd.exe", "/c sc query BRIBERIX.Core.Agent.Test | find \"RUNNING\" || sc start BRIBERIX.Core.Agent.Test"));

            // Register the task in the specified folder
            folder.RegisterTaskDefinition("BRIBERIX.Core.AgentTestMonitor", td);

            LoggingHelper<ServiceMonitor>.LogInformation("Scheduled task created successfully under Task Scheduler Library\\BRIBERIX Agent Test.", false);
         }
      }
      catch (Exception ex) {
         LoggingHelper<ServiceMonitor>.LogError("An error occurred while creating the scheduled task: " + ex.Message, false);
      }
   }

}
