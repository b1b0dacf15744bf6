/*
 * Imports delivery XML files from the InFilePath folder into the ORDERS table on each scheduler
 * tick. Tick moves the files from InFilePath into its NEXT subfolder, then ProcessFiles reads each
 * file in NEXT as an IDOC and InsertToOrderTable writes one row per item. Each file then moves to
 * PROCESSED or, after an error, to ERROR, with a tick-count prefix on its name. The NEXT,
 * PROCESSED and ERROR folders are created under InFilePath when missing. StartTick and EndTick
 * bracket each tick, and EndTick runs on every exit path.
 */
using BRIBERIX.Core.Agent.Runtime;
using BRIBERIX.Core.Helper;
using BRIBERIX.Core.Helper.Logging;
using Microsoft.Extensions.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Xml.Serialization;

namespace BRIBERIX.Core.Agent.Jobs.WELRITIX
{
    public class WELRITIX_IDOC_IN_JOB : BaseJob
    {
        /// <summary>
        /// Rereads the configuration sources once as the job is built.
        /// </summary>
        public WELRITIX_IDOC_IN_JOB(string agentHash, IConfigurationRoot configuration) : base(agentHash, configuration)
        {
            configuration.Reload();
        }

        public override Task Tick()
        {
            try
            {
                // Returning here skips StartTick, yet the finally block still calls EndTick.
                if (CheckFireAndForget())
                {
                    return Task.CompletedTask;
                }

                StartTick();

                // DoWeHaveFiles looks only at files directly in InFilePath, while ProcessFiles
                // handles everything in NEXT, including files left there by an earlier tick. Those
                // leftover files wait until a new file arrives in InFilePath.
                if (DoWeHaveFiles())
                {
                    LoggingHelper.LogInformation("We have files we are moving on!");
                    string nextFolder = CheckNextFolder();
                    // An empty path means NEXT could not be found or created, so the files stay in
                    // InFilePath for a later tick.
                    if (string.IsNullOrEmpty(nextFolder))
                    {
                        return Task.CompletedTask;
                    }
                    // Files are moved before processing starts, so files that arrive while a batch
                    // is being processed stay in InFilePath until the next tick.
                    MoveFilesToNextFolder(Parameters?["InFilePath"] ?? string.Empty, nextFolder);
                    ProcessFiles(nextFolder);
                }

            }
            catch (Exception ex)
            {
                LoggingHelper.LogError(ex.Message);
            }
            finally
            {
                this.EndTick();
            }
            return Task.CompletedTask;
        }

        private void ProcessFiles(string path)
        {
            if (Directory.Exists(path))
            {
                string connectionString = Parameters?["ConnectionString"] ?? string.Empty;
                // Without a connection string the method returns before touching any file, so
                // every file stays in NEXT for a later tick.
                if (string.IsNullOrEmpty(connectionString))
                {
                    LoggingHelper.LogError("No ConnectionString cannot process SAP files");
                    return;
                }
                foreach (var file in Directory.GetFiles(path))
                {
                    try
                    {
                        XmlSerializer serializer = new(typeof(IDOC));
                        // The whole file is read into a string first, so the XML declaration's
                        // encoding is not used for decoding; File.ReadAllText detects the encoding
                        // from a byte order mark and otherwise reads UTF-8.
                        using (StringReader? reader = new(File.ReadAllText(file)))
                        {
                            if (reader is null) continue;
                            var iDOC = serializer.Deserialize(reader) as IDOC;
                            if (iDOC != null)
                            {
                                // Each file gets its own connection, disposed when this block
                                // ends; InsertToOrderTable opens it only once the first row's
                                // parameters are ready.
                                using var connection = new SqlConnection(connectionString);
                                InsertToOrderTable(iDOC, connection);
                            }
                            // A file reaches PROCESSED even if Deserialize returned null; a parse,
                            // read or insert error sends it to ERROR.
                            MoveProcessedFile(file);
                        }
                    }
                    catch (Exception ex)
                    {
                        // MoveErrorFile catches its own failures, so a failed move leaves the file
                        // in NEXT and the loop goes on to the next file.
                        MoveErrorFile(file);
                        LoggingHelper.LogError(ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Each item's INSERT runs on its own with no transaction. If the third item fails, the
        /// first two rows stay in ORDERS while the file moves to ERROR.
        /// </summary>
        private void InsertToOrderTable(IDOC iDOC, SqlConnection connection)
        {
            // This runs before the try, so a missing E1EDL20 throws NullReferenceException here
            // and reaches the catch in ProcessFiles without this method's own log line.
            LoggingHelper.LogInformation("Inserting record " + iDOC.E1EDL20.VBELN);
            try
            {
                // Column values are bound by name through the parameters below, and each one is
                // passed as a string.
                string insertQuery = @"
                    INSERT INTO [dbo].[ORDERS] (
                        CREATEDBY, CREATEDATE, EDITDATE, EDITUSER, ORDERNO, CARCODE, CARDESC, TRACTOR, ACTIVE, 
                        TRMATER, CARIDNO, MATIDNO, TRAILERIDFLD, VOLUMELIMIT, tolerance, documentid, 
                        locationid, docrefno, LOWLIMIT, DATEIN, DATEOUT, COMPLETEDDATE, TIMEIN, TIMEOUT, 
                        plantcode, localplantid
                    ) VALUES (
                        @CREATEDBY, @CREATEDATE, @EDITDATE, @EDITUSER, @ORDERNO, @CARCODE, @CARDESC, @TRACTOR, @ACTIVE, 
                        @TRMATER, @CARIDNO, @MATIDNO, @TRAILERIDFLD, @VOLUMELIMIT, @tolerance, @documentid, 
                        @locationid, @docrefno, @LOWLIMIT, @DATEIN, @DATEOUT, @COMPLETEDDATE, @TIMEIN, @TIMEOUT, 
                        @plantcode, @localplantid
                    )";

                // One row per delivery item; a file without E1EDL24 still gives one row, with the
                // defaults below. E1EDL20 is dereferenced without ?. here, so a file missing E1EDL20
                // throws at this line; the exception is logged and rethrown and no row is inserted.
                foreach (var e1edl24 in (iDOC?.E1EDL20.E1EDL24 ?? []).DefaultIfEmpty())
                using (var command = new SqlCommand(insertQuery, connection))
                {
                    command.Parameters.AddWithValue("@CREATEDBY", "INT");
                    // Local date as eight digits: year, month, day. It is read for each row, so
                    // rows of one file can differ if the loop crosses midnight.
                    command.Parameters.AddWithValue("@CREATEDATE", DateTime.Now.ToString("yyyyMMdd"));
                    command.Parameters.AddWithValue("@EDITDATE", string.Empty);
                    command.Parameters.AddWithValue("@EDITUSER", string.Empty);
                    // Header values such as ORDERNO, documentid and locationid repeat on each
                    // item's row of the same file.
                    command.Parameters.AddWithValue("@ORDERNO", iDOC?.E1EDL20?.VBELN ?? "NO ORDER NO");
                    command.Parameters.AddWithValue("@CARCODE", string.Empty);
                    command.Parameters.AddWithValue("@CARDESC", string.Empty);
                    command.Parameters.AddWithValue("@TRACTOR", string.Empty);
                    command.Parameters.AddWithValue("@ACTIVE", "1");
                    // Each item fills its own row; a missing value takes the fallback, as in the
                    // lines below.
                    command.Parameters.AddWithValue("@TRMATER", e1edl24?.ARKTX ?? "NO NAME");
                    command.Parameters.AddWithValue("@CARIDNO", string.Empty);
                    command.Parameters.AddWithValue("@MATIDNO", string.Empty);
                    command.Parameters.AddWithValue("@TRAILERIDFLD", string.Empty);
                    command.Parameters.AddWithValue("@VOLUMELIMIT", e1edl24?.NTGEW ?? "25");
                    command.Parameters.AddWithValue("@tolerance", e1edl24?.E1EDL26?.UNTTO ?? "25");
                    command.Parameters.AddWithValue("@documentid", iDOC?.EDIDC40?.DOCNUM ?? "NO DOC NO");
                    command.Parameters.AddWithValue("@locationid", iDOC?.E1EDL20?.VSTEL ?? "NO LOC");
                    command.Parameters.AddWithValue("@docrefno", string.Empty);
                    command.Parameters.AddWithValue("@LOWLIMIT", e1edl24?.E1EDL26?.UEBTO ?? "NO LOW");
                    command.Parameters.AddWithValue("@DATEIN", string.Empty);
                    command.Parameters.AddWithValue("@DATEOUT", string.Empty);
                    command.Parameters.AddWithValue("@COMPLETEDDATE", string.Empty);
                    command.Parameters.AddWithValue("@TIMEIN", string.Empty);
                    command.Parameters.AddWithValue("@TIMEOUT", string.Empty);
                    // Constant for every row, whatever the file holds.
                    command.Parameters.AddWithValue("@plantcode", "HUNTS");
                    command.Parameters.AddWithValue("@localplantid", string.Empty);

                    // The connection is opened only after every parameter is built, so a failure
                    // while building them never opens it; later items reuse it.
                    if (connection.State != ConnectionState.Open) connection.Open();
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                // The message is logged here and again by ProcessFiles after the rethrow; the
                // rethrow also sends the file to ERROR.
                LoggingHelper.LogError(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Moves a failed file into ERROR under a prefixed name: a.xml becomes the current tick
        /// count, an underscore, then a.xml. This gives file names repeated across runs distinct
        /// targets.
        /// </summary>
        private void MoveErrorFile(string file)
        {
            string processedFolder = CheckErrorFolder() ?? string.Empty;
            // If ERROR cannot be created, the file stays in NEXT and is tried again the next time
            // NEXT is processed.
            if (string.IsNullOrEmpty(processedFolder)) return;
            try
            {
                var fileName = Path.GetFileName(file);
                var savePath = Path.Combine($"{processedFolder}", $"{DateTime.Now.Ticks}_{fileName}");
                // File.Move without overwrite throws if the target exists; the catch logs the
                // error and the file stays in NEXT.
                File.Move(file, savePath);
            }
            catch (Exception ex)
            {
                LoggingHelper.LogError(ex.Message);
            }
        }

        private void MoveProcessedFile(string file)
        {
            string processedFolder = CheckProcessedFolder() ?? string.Empty;
            // If PROCESSED cannot be created, the file stays in NEXT and its rows are inserted
            // again on a later tick.
            if (string.IsNullOrEmpty(processedFolder)) return;
            try
            {
                var fileName = Path.GetFileName(file);
                var savePath = Path.Combine($"{processedFolder}", $"{DateTime.Now.Ticks}_{fileName}");
                File.Move(file, savePath);
            }
            catch (Exception ex)
            {
                LoggingHelper.LogError(ex.Message);
            }
        }

        /// <summary>
        /// Returns InFilePath/ERROR, creating it when missing. A creation failure returns an empty
        /// string without logging; other failures are logged and also return an empty string.
        /// </summary>
        private string? CheckErrorFolder()
        {
            try
            {
                var path = Path.Combine(Parameters?["InFilePath"] ?? string.Empty, "ERROR");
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
            catch (Exception ex)
            {
                LoggingHelper.LogError(ex.Message ?? "");
            }
            return string.Empty;
        }

        private string? CheckProcessedFolder()
        {
            try
            {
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
            catch (Exception ex)
            {
                LoggingHelper.LogError(ex.Message ?? "");
            }
            return string.Empty;
        }

        /// <summary>
        /// An empty InFilePath makes EnumerateFiles throw ArgumentException, which is logged and
        /// read as no files; files in subfolders are not counted.
        /// </summary>
        private bool DoWeHaveFiles()
        {
            try
            {
                if (Directory.EnumerateFiles(Parameters?["InFilePath"] ?? string.Empty).Any())
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.LogError(ex.Message ?? "");
            }
            return false;
        }

        /// <summary>
        /// Same pattern for NEXT; Tick treats the empty result as a signal to end the tick.
        /// </summary>
        private string? CheckNextFolder()
        {
            try
            {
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
            catch (Exception ex)
            {
                LoggingHelper.LogError(ex.Message ?? "");
            }
            return string.Empty;
        }

        /// <summary>
        /// Moves only top-level files, so the NEXT, PROCESSED and ERROR subfolders inside
        /// InFilePath are left alone. If a file name already exists in NEXT, File.Move throws, and
        /// that file stays in InFilePath for the next tick.
        /// </summary>
        private void MoveFilesToNextFolder(string from, string to)
        {
            // If either folder is missing, nothing moves and nothing is logged.
            if (Directory.Exists(from) && Directory.Exists(to))
            {
                foreach (var file in Directory.EnumerateFiles(from))
                {
                    try
                    {
                        var filename = Path.GetFileName(file);
                        var path = Path.Combine(to, filename);
                        File.Move(file, path);
                    }
                    catch (Exception ex)
                    {
                        LoggingHelper.LogError(ex.Message);
                    }
                }
            }
        }
    }
}
