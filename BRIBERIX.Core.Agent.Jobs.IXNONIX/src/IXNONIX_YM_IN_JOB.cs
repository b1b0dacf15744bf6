/*
 * Collects incoming XML files on each tick and passes them through two subfolders of InFilePath.
 * When the top level of InFilePath holds any file, Tick makes sure NEXT exists and moves every
 * top-level file into it. ProcessFiles then deserializes each file found in NEXT as ZDELTRANSHAZ
 * and moves it into PROCESSED under a time-stamped name. Both subfolders sit inside InFilePath,
 * but the file listings used here look at one folder level only, so their contents never count as
 * new input.
 */
using BRIBERIX.Core.Agent.Runtime;
using BRIBERIX.Core.Helper.Logging;
using Microsoft.Extensions.Configuration;
using System.Xml.Serialization;

namespace BRIBERIX.Core.Agent.Jobs.IXNONIX
{
    public class IXNONIX_YM_IN_JOB : BaseJob
    {
        public IXNONIX_YM_IN_JOB(string agentHash, IConfigurationRoot configuration) : base(agentHash, configuration)
        {
            configuration.Reload();
        }

        public override Task Tick()
        {
            try
            {
                // This early return still runs EndTick in the finally.
                if (CheckFireAndForget()) return Task.CompletedTask;
                StartTick();

                // first up, here we want to see if we have in files, move any existing over to the next folder
                if (DoWeHaveFiles())
                {

                    // get our folderhs ready
                    var targetFolder = CheckNextFolder();
                    // Without a NEXT folder nothing is moved, and the incoming files stay in
                    // InFilePath for a later tick.
                    if (string.IsNullOrEmpty(targetFolder))
                    {
                        return Task.CompletedTask;
                    }



                    // move input files to the next stage
                    MoveFilesToNextFolder(Parameters?["InFilePath"] ?? string.Empty, targetFolder);

                    // now process the files
                    ProcessFiles(targetFolder);

                }
            }
            catch (Exception g)
            {
                LoggingHelper<IXNONIX_YM_IN_JOB>.LogError(g.Message);
            }
            finally
            {
                EndTick();
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Works on every file in NEXT, not only those moved this tick, so files left there earlier
        /// are retried, but only on a tick when new files have arrived in InFilePath. A file that
        /// fails to read or deserialize is logged and stays in NEXT. An empty ConnectionString also
        /// leaves all files in NEXT.
        /// </summary>
        private void ProcessFiles(string path)
        {
            if (!Directory.Exists(path))
            {
                return;
            }

            // get the connection stirng
            var connectionString = Parameters?["ConnectionString"] ?? string.Empty;
            if (string.IsNullOrEmpty(connectionString))
            {
                LoggingHelper<IXNONIX_YM_IN_JOB>.LogError("No ConnectionString cannot process IXNONIX SAP files");
                return; 
            }

            // get the files
            var files = Directory.GetFiles(path);
            foreach (var file in files)
            {
                try
                {
                    // first up, lets deserialise the file
                    XmlSerializer serializer = new(typeof(ZDELTRANSHAZ));
                    using var reader = new StringReader(File.ReadAllText(file));
                    var obj = serializer.Deserialize(reader) as ZDELTRANSHAZ;

                    // move the file
                    MoveProcessedFile(file);
                }
                catch (Exception e)
                {
                    LoggingHelper<IXNONIX_YM_IN_JOB>.LogError(e.Message);
                }

            }
        }

        private void MoveProcessedFile(string file)
        {
            var processed = CheckProcessedFolder() ?? string.Empty;
            // If PROCESSED cannot be found or created, the file is left in NEXT.
            if (string.IsNullOrEmpty(processed)) return;

            try
            {
                var fileName = Path.GetFileName(file);
                var path = Path.Combine(processed);
                // The DateTime.Now.Ticks prefix keeps a file from clashing with an earlier one of
                // the same name in PROCESSED, since File.Move throws when the target exists.
                var destinationPath = Path.Combine(path, DateTime.Now.Ticks + "_" + fileName);
                File.Move(file, destinationPath);

            }
            catch (Exception e)
            {
                LoggingHelper<IXNONIX_YM_IN_JOB>.LogError(e.Message);
            }
        }

        /// <summary>
        /// Returns an empty string, not null, when the folder cannot be created or the path cannot
        /// be built, and the caller treats empty as a reason to stop.
        /// </summary>
        private string CheckProcessedFolder()
        {
            try
            {
                // create the path if it doesnt exist
                var path = Path.Combine(Parameters?["InFilePath"] ?? string.Empty, "PROCESSED");
                if (!Directory.Exists(path))
                {
                    try
                    {
                        Directory.CreateDirectory(path);
                    }
                    catch (Exception)
                    {
                        return string.Empty;
                    }
                }

                return path;
            }
            catch (Exception e)
            {
                LoggingHelper<IXNONIX_YM_IN_JOB>.LogError(e.Message ?? "");
            }

            return string.Empty;
        }

        /// <summary>
        /// Nothing happens unless both folders exist. A file whose name already exists in NEXT
        /// makes File.Move throw; that file is logged and stays in InFilePath while the rest still
        /// move.
        /// </summary>
        private void MoveFilesToNextFolder(string from, string to)
        {
            // ok, if the paths both exist then move the files
            if (Directory.Exists(from) && Directory.Exists(to))
            {
                var files = Directory.EnumerateFiles(from);
                foreach (var file in files)
                {
                    try
                    {
                        var fileName = Path.GetFileName(file);
                        var destinationPath = Path.Combine(to, fileName);
                        File.Move(file, destinationPath);
                    }
                    catch (Exception e)
                    {
                        LoggingHelper<IXNONIX_YM_IN_JOB>.LogError(e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Returns an empty string when NEXT cannot be created or the path cannot be built, and
        /// Tick then skips moving and processing.
        /// </summary>
        private string CheckNextFolder()
        {
            try
            {
                // create the path if it doesnt exist
                var path = Path.Combine(Parameters?["InFilePath"] ?? string.Empty, "NEXT");
                if (!Directory.Exists(path))
                {
                    try
                    {
                        Directory.CreateDirectory(path);
                    }
                    catch (Exception)
                    {
                        return string.Empty;
                    }
                }

                return path;
            }
            catch (Exception e)
            {
                LoggingHelper<IXNONIX_YM_IN_JOB>.LogError(e.Message ?? "");
            }

            return string.Empty;
        }

        /// <summary>
        /// Looks at the top level only, so files in NEXT or PROCESSED are not counted. A missing or
        /// unreadable InFilePath is logged and treated as holding no files.
        /// </summary>
        private bool DoWeHaveFiles()
        {
            try
            {
                return Directory.EnumerateFiles(Parameters?["InFilePath"] ?? string.Empty).Any();
            }
            catch (Exception e)
            {
                LoggingHelper<IXNONIX_YM_IN_JOB>.LogError(e.Message ?? "");
            }

            return false;
        }

    }
}
