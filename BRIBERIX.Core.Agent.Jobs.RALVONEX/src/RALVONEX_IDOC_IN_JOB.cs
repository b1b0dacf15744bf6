/*
 * Polls an inbound folder, stages its files in a NEXT subfolder, and deserialises each one as a
 * DELVRY03 delivery. It inserts rows into dbo.ORDERS and then moves the file to PROCESSED or
 * ERROR. Tick calls DoWeHaveFiles, CheckNextFolder, MoveFilesToNextFolder and ProcessFiles in that
 * order. Every folder hangs off the InFilePath parameter, and the database comes from
 * ConnectionString. Failures are caught per file, so one bad file does not stop the rest.
 */
using BRIBERIX.Core.Agent.Runtime;
using BRIBERIX.Core.Helper.Logging;
using Microsoft.Extensions.Configuration;
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace BRIBERIX.Core.Agent.Jobs.RALVONEX
{
    public class RALVONEX_IDOC_IN_JOB : BaseJob
    {
        // Always need these 
        public RALVONEX_IDOC_IN_JOB(string agentHash, IConfigurationRoot configuration) : base(agentHash, configuration)
        {
            // Re-reads the configuration sources when the job is built, so values read later
            // reflect the current sources rather than those loaded when the root was created.
            configuration.Reload();
        }


        public async override Task Tick()
        {
            try
            {
                if (CheckFireAndForget()) return;
                this.StartTick();
                //
                // Pick up the delivery files from the inbound folder,
                //   file is XML we need to parse it out (DELVRY03)
                //
                if (DoWeHaveFiles())
                {
                    // yes move to next
                    LoggingHelper.LogInformation("We have files we are moving on!");
                    // An empty result means NEXT could not be created; the tick then ends with the
                    // files still in the inbound folder.
                    var next = CheckNextFolder();
                    if (string.IsNullOrEmpty(next))
                    {
                        return;
                    }
                    // Only top-level files move, so the NEXT, ERROR and PROCESSED subfolders stay
                    // where they are. ProcessFiles then reads all of NEXT, which includes any file
                    // an earlier tick left there.
                    MoveFilesToNextFolder(this.Parameters?["InFilePath"] ?? string.Empty, next);
                    // Process the files
                    ProcessFiles(next);
                }
            }
            catch (Exception err)
            {
                LoggingHelper.LogError(err.Message);
            }
            finally
            {
                // Runs on every exit from the try, including the early returns above and after a
                // logged exception.
                this.EndTick();
            }
        }

        /// <summary>
        /// Process files in the current tick
        /// </summary>
        /// <param name="path"></param>
        private void ProcessFiles(string path)
        {
            if (Directory.Exists(path))
            {
                var sqlConnectionString = this.Parameters?["ConnectionString"] ?? string.Empty;
                // Without a connection string, every staged file stays in NEXT untouched. They are
                // read again on a later tick that finds new inbound files.
                if (string.IsNullOrEmpty(sqlConnectionString))
                {
                    LoggingHelper.LogError($"No ConnectionString cannot process SAP files");
                    return;
                }
                // GetFiles takes a snapshot of NEXT's top level. Each file is handled in its own
                // try, so a failure sends only that file to ERROR.
                var files = Directory.GetFiles(path);
                foreach (var file in files)
                {
                    // pick a file , deserialise it, get data 
                    try
                    {
                        XmlSerializer xss = new XmlSerializer(typeof(DELVRY03));
                        // The whole file is read into memory first, so no handle is held during
                        // deserialising or inserting, and the file can be moved afterwards.
                        using (StringReader rdr = new StringReader(File.ReadAllText(file)))
                        {
                            if (rdr == null) continue;
                            DELVRY03? m = xss.Deserialize(rdr) as DELVRY03;

                            if (m != null)
                            {
                                // Each file gets a fresh connection, disposed once its rows are
                                // written; InsertToOrderTable opens it on first use.
                                using (SqlConnection connection = new SqlConnection(sqlConnectionString))
                                {
                                    InsertToOrderTable(m.IDOC, connection);
                                }
                            }
                            // This runs after the insert succeeds. InsertToOrderTable rethrows
                            // its exceptions, so a failed insert sends the file to ERROR
                            // through the catch below instead.
                            MoveProcessedFile(file);
                        }
                    }
                    catch (Exception ExM)
                    {
                        // If this move fails, the file stays in NEXT and is read again the next
                        // time ProcessFiles runs.
                        MoveErrorFile(file);
                        LoggingHelper.LogError(ExM.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Insert the custom order record into the orders table
        /// </summary>
        /// <param name="iDOC"></param>
        /// <param name="connection"></param>
        private void InsertToOrderTable(IDOC? iDOC, SqlConnection connection)
        {
            LoggingHelper.LogInformation($"Inserting record {iDOC.E1EDL20.VBELN}");
            try
            {
                // Every column is bound as a parameter, so values from the file reach the server
                // as data and are not spliced into the SQL text.
                string insertSql = @"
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
                // defaults below. The ?. after E1EDL20 is missing here, so the fallback only covers
                // a missing E1EDL24.
                foreach (var e1edl24 in (iDOC?.E1EDL20.E1EDL24 ?? []).DefaultIfEmpty())
                using (SqlCommand command = new SqlCommand(insertSql, connection))
                {
                    // Apart from CREATEDATE, only ORDERNO, TRMATER, VOLUMELIMIT, tolerance,
                    // documentid, locationid and LOWLIMIT come from the file; the other columns
                    // get fixed values.
                    command.Parameters.AddWithValue("@CREATEDBY", "INT");
                    // Local date as eight digits, year then month then day. AddWithValue sends it
                    // and the other string values as nvarchar.
                    command.Parameters.AddWithValue("@CREATEDATE", DateTime.Now.ToString("yyyyMMdd"));
                    command.Parameters.AddWithValue("@EDITDATE", string.Empty);
                    command.Parameters.AddWithValue("@EDITUSER", string.Empty);
                    // The same order number goes on every item row of the file; with three E1EDL24
                    // items, three rows share it.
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
                    // A file with no E1EDL24 falls back to the defaults here as well.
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
                    command.Parameters.AddWithValue("@plantcode", "HUNTS");
                    command.Parameters.AddWithValue("@localplantid", string.Empty);

                    // The connection is opened only after all the parameters are built, so a
                    // failure while building them never opens it; later items reuse it.
                    if (connection.State != ConnectionState.Open) connection.Open();
                    // Each item runs as its own statement with no transaction around the file. If
                    // the third of three inserts throws, the first two rows stay in ORDERS while
                    // the file goes to ERROR.
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                // Rethrown unchanged, so ProcessFiles moves the file to ERROR and logs the same
                // message a second time.
                LoggingHelper.LogError(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Move a file to error folder
        /// </summary>
        /// <param name="file"></param>
        private void MoveErrorFile(string file)
        {
            // An empty path, meaning ERROR could not be created, leaves the file in NEXT with
            // nothing logged.
            var to = CheckErrorFolder() ?? string.Empty;
            if (string.IsNullOrEmpty(to)) return;
            try
            {
                var name = Path.GetFileName(file);
                // A ticks prefix such as <ticks>_order.xml keeps files with repeated names apart.
                // A clash that still happens is caught and logged, and the file stays where it
                // was.
                var path = Path.Combine(to, $"{DateTime.Now.Ticks}_{name}");
                File.Move(file, path);
            }
            catch (Exception Ex)
            {
                LoggingHelper.LogError(Ex.Message);
            }
        }

        /// <summary>
        /// Move a file to processed
        /// </summary>
        /// <param name="file"></param>
        private void MoveProcessedFile(string file)
        {
            // If PROCESSED cannot be created, a file whose rows were already inserted stays in
            // NEXT. It is inserted again the next time ProcessFiles runs.
            var to = CheckProcessedFolder() ?? string.Empty;
            if (string.IsNullOrEmpty(to)) return;
            try
            {
                var name = Path.GetFileName(file);
                var path = Path.Combine(to, $"{DateTime.Now.Ticks}_{name}");
                File.Move(file, path);
            }
            catch (Exception Ex)
            {
                LoggingHelper.LogError(Ex.Message);
            }
        }

        private string CheckErrorFolder()
        {
            try
            {
                // With InFilePath empty, Path.Combine yields just "ERROR", a folder relative to
                // the process working directory.
                var path = Path.Combine((this.Parameters?["InFilePath"] ?? string.Empty), "ERROR");
                if (!Directory.Exists(path))
                {
                    try
                    {
                        Directory.CreateDirectory(path);
                    }
                    catch (Exception)
                    {
                        // A failed create returns empty without logging; callers treat empty as
                        // "do not move".
                        return string.Empty; ;
                    }
                }
                return path;
            }
            catch (Exception Ex)
            {
                LoggingHelper.LogError(Ex.Message ?? "");
            }
            return string.Empty;
        }

        private string CheckProcessedFolder()
        {
            try
            {
                var path = Path.Combine((this.Parameters?["InFilePath"] ?? string.Empty), "PROCESSED");
                if (!Directory.Exists(path))
                {
                    try
                    {
                        Directory.CreateDirectory(path);
                    }
                    catch (Exception)
                    {
                        return string.Empty; ;
                    }
                }
                return path;
            }
            catch (Exception Ex)
            {
                LoggingHelper.LogError(Ex.Message ?? "");
            }
            return string.Empty;
        }

        private bool DoWeHaveFiles()
        {
            try
            {
                // Looks at the top level only, so files sitting in NEXT, ERROR or PROCESSED never
                // count. An empty or missing InFilePath throws, which is logged and returns false.
                return Directory.EnumerateFiles((this.Parameters?["InFilePath"] ?? string.Empty)).Any();
            }
            catch (Exception Ex)
            {
                LoggingHelper.LogError(Ex.Message ?? "");
            }
            return false;
        }

        private string CheckNextFolder()
        {
            try
            {
                var path = Path.Combine((this.Parameters?["InFilePath"] ?? string.Empty), "NEXT");
                if (!Directory.Exists(path))
                {
                    try
                    {
                        Directory.CreateDirectory(path);
                    }
                    catch (Exception)
                    {
                        return string.Empty; ;
                    }
                }
                return path;
            }
            catch (Exception Ex)
            {
                LoggingHelper.LogError(Ex.Message ?? "");
            }
            return string.Empty;
        }

        private void MoveFilesToNextFolder(string from, string to)
        {
            // If either folder is missing, nothing moves and nothing is logged, yet Tick still
            // goes on to ProcessFiles.
            if (Directory.Exists(from) && Directory.Exists(to))
            {
                var files = Directory.EnumerateFiles(from);
                foreach (var file in files)
                {
                    try
                    {
                        var name = Path.GetFileName(file);
                        // The name is kept as it is, so a file whose name already exists in NEXT
                        // fails to move. It is logged and stays in the inbound folder, which keeps
                        // DoWeHaveFiles true on later ticks.
                        var path = Path.Combine(to, name);
                        File.Move(file, path);
                    }
                    catch (Exception Ex)
                    {
                        LoggingHelper.LogError(Ex.Message);
                    }
                }
            }
        }
    }
}
