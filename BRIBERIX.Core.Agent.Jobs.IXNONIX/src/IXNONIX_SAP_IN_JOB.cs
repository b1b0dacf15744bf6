/*
 * Polls the folder named by the InFilePath parameter and, when it holds files, moves them all into
 * its NEXT subfolder. Each file in NEXT is then read as ZDELTRANS_HAZ XML, and rows in dbo.ORDERS
 * are inserted, replaced or deleted according to the E1EDL18 QUALF code. After that the file moves
 * into the PROCESSED subfolder under a timestamped name. Paths and database settings come from
 * Parameters by key: InFilePath, ConnectionString, BillingCustomer and the SQL_* column defaults.
 * Each level logs and swallows its own exceptions, so one bad file or failed statement does not
 * stop the others.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using System.Data.SqlClient;
using BRIBERIX.Core.Agent.Runtime;
using BRIBERIX.Core.Helper.Logging;

using Microsoft.Extensions.Configuration;
using System.Threading.Tasks;

namespace BRIBERIX.Core.Agent.Jobs.IXNONIX
{   
    public class IXNONIX_SAP_IN_JOB : BaseJob
    {
        /// <summary>
        /// Reload runs after the base constructor has already been handed the configuration, and it
        /// re-reads the configuration's providers.
        /// </summary>
        public IXNONIX_SAP_IN_JOB(string agentHash,IConfigurationRoot configuration) : base(agentHash,configuration)
        {
            configuration.Reload();
        }

        /// <summary>
        /// Runs synchronously and hands back an already completed task. Every return inside the
        /// try, including both early ones, passes through the finally, so EndTick runs on each
        /// path.
        /// </summary>
        public override Task Tick()
        {
            try
            {                
                if (CheckFireAndForget())
                    return Task.CompletedTask;
                StartTick(true);
                // EnumerateFiles only looks at the top level of InFilePath, so files already
                // sitting in the NEXT or PROCESSED subfolders never start a new round on their
                // own.
                if (DoWeHaveFiles())
                {
                    //Move Files to Next Folder
                    LoggingHelper<IXNONIX_SAP_IN_JOB>.LogInformation("We have files we are moving on!", false);
                    // An empty result means the NEXT folder could not be created; the files then
                    // stay in InFilePath for a later tick.
                    string nextFolderPath = CheckNextFolder();
                    if(string.IsNullOrEmpty(nextFolderPath))
                    {
                        return Task.CompletedTask;
                    }
                    // ProcessFiles then handles every file in NEXT, including any left there by an
                    // earlier round that could not finish them.
                    MoveFilesToNextFolder(Parameters?["InFilePath"] ?? string.Empty, nextFolderPath);

                    // The "Process Files" job will update the database and move the files to the Processed folder
                    ProcessFiles(nextFolderPath);
                                
                }   
            }
            catch(Exception ex)
            {
                LoggingHelper<IXNONIX_SAP_IN_JOB>.LogError(ex.Message, false);
            }
            finally
            {
                EndTick(true);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// An exception from reading, deserializing or opening the connection is caught per file
        /// and logged. MoveProcessedFile is then skipped and that file stays in NEXT. InsertRecord,
        /// UpdateRecord and DeleteRecord catch their own errors, so a failed database statement
        /// still lets the file move on.
        /// </summary>
        private void ProcessFiles(string path)
        {
            if (Directory.Exists(path))
            {
                string connectionString = Parameters?["ConnectionString"] ?? string.Empty;
                // Without a connection string no file is read, and every file remains in NEXT.
                if (string.IsNullOrEmpty(connectionString))
                {
                    LoggingHelper<IXNONIX_SAP_IN_JOB>.LogError("No ConnectionString cannot process IXNONIX SAP files", false);
                    return;
                }

                foreach (var file in Directory.GetFiles(path))
                {
                    try
                    {
                        // A new serializer is built for each file; it expects the root element
                        // ZDELTRANS_HAZ declared on ZDELTRANSHAZ.
                        XmlSerializer serializer = new XmlSerializer(typeof(ZDELTRANSHAZ));
                        using (StringReader? reader = new StringReader(File.ReadAllText(file)))
                        {
                            if(reader == null)
                                continue;

                            var row = serializer.Deserialize(reader) as ZDELTRANSHAZ;
                            if(row != null)
                            {
                                // Each file gets its own connection, opened before the switch and
                                // closed by the using block before the file is moved.
                                using(SqlConnection sqlConnection = new SqlConnection(connectionString))
                                {
                                    sqlConnection.Open();
                                    // The qualifier picks the action: ORI inserts one row, CHA
                                    // replaces the order's rows, and DEL removes them by VBELN.
                                    // Any other value or a null QUALF matches no case, and the
                                    // file is still moved to PROCESSED.
                                    switch(row?.IDOC.E1EDL20.E1EDL18.QUALF)
                                    {
                                        case "ORI":
                                            InsertRecord(row.IDOC, sqlConnection);
                                            break;
                                        case "CHA":
                                            UpdateRecord(row.IDOC, sqlConnection);
                                            break;
                                        case "DEL":
                                            DeleteRecord(row?.IDOC.E1EDL20.VBELN, sqlConnection);
                                            break;

                                    }
                                }
                                
                            }

                            //Move the file to the processed folder
                            MoveProcessedFile(file);
                        }
                    }
                    catch (Exception ex)
                    {
                        LoggingHelper<IXNONIX_SAP_IN_JOB>.LogError(ex.Message, false);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces rather than edits: every row whose ORDERNO equals the trimmed VBELN is deleted,
        /// then a single row is inserted from the new IDOC on the same connection.
        /// </summary>
        private void UpdateRecord(IDOC iDOC, SqlConnection connection)
        {
            LoggingHelper<IXNONIX_SAP_IN_JOB>.LogInformation("Updating record "+iDOC.E1EDL20.VBELN, false);
            DeleteRecord(iDOC.E1EDL20.VBELN, connection);
            InsertRecord(iDOC, connection);
        }

        /// <summary>
        /// Builds one parameterized INSERT from three sources: the delivery header, its E1EDL24
        /// item and the billing customer's address segment. The remaining columns take their values
        /// from SQL_* parameters. Every error is logged here and not rethrown, so ProcessFiles
        /// still moves the file.
        /// </summary>
        private void InsertRecord(IDOC idoc, SqlConnection connection)
        {
            try
            {
                LoggingHelper<IXNONIX_SAP_IN_JOB>.LogInformation("Inserting record "+idoc.E1EDL20.VBELN, false);
                string insertQuery = @"
                                    INSERT INTO [dbo].[ORDERS] (
                                        ORDERNO, ORDERID, BADGEID, RECIDNO, RECIDTYPE, PLANT, SHIPCOND, 
                                        VEHICLEI, CARNO, CARRIER, CARARV, MATCODE, MATDESC, 
                                        CUSTNAME, CUSTCITY, COUNTRY, CUSTPO, LOADAMT, MAXWGT, 
                                        LOADFLAG, COMMENTS, CUSTNO, ACTIVE
                                    ) VALUES (
                                        @ORDERNO, @ORDERID, @BADGEID, @RECIDNO, @RECIDTYPE, @PLANT, @SHIPCOND, 
                                        @VEHICLEI, @CARNO, @CARRIER, @CARARV, @MATCODE, @MATDESC, 
                                        @CUSTNAME, @CUSTCITY, @COUNTRY, @CUSTPO, @LOADAMT, @MAXWGT, 
                                        @LOADFLAG, @COMMENTS, @CUSTNO, @ACTIVE
                                    )";

                // The default "NO ID" doubles as the not-configured marker; when it comes back,
                // the method logs and returns before any SQL runs.
                string billingCustomer = GetParameter("BillingCustomer", "NO ID");
                if(billingCustomer == "NO ID")
                {
                    LoggingHelper<IXNONIX_SAP_IN_JOB>.LogError("BillingCustomer is not set in the parameters!!", false);
                    return;
                }
                // Takes the first E1ADRM1 address whose PARTNERQ equals the BillingCustomer value;
                // if several addresses share that qualifier, only the first in document order is
                // used.
                var customer = idoc.E1EDL20.E1ADRM1.FirstOrDefault(c => c.PARTNERQ == billingCustomer);

                using (SqlCommand command = new SqlCommand(insertQuery, connection))
                {
                    // Parameters for fixed or parameterized data
                    command.Parameters.AddWithValue("@RECIDNO", GetParameter("SQL_RECIDNO", "0"));
                    command.Parameters.AddWithValue("@RECIDTYPE", GetParameter("SQL_RECIDTYPE", "0"));

                    command.Parameters.AddWithValue("@ORDERNO", idoc?.E1EDL20.VBELN);
                    // A missing E1EDL24 element falls back to the defaults, as a null POSNR does.
                    command.Parameters.AddWithValue("@ORDERID", idoc?.E1EDL20.E1EDL24?.POSNR ?? string.Empty);
                    command.Parameters.AddWithValue("@BADGEID", GetParameter("SQL_BADGEID", "0"));

                    command.Parameters.AddWithValue("@PLANT", GetParameter("SQL_PLANT", "0"));
                    command.Parameters.AddWithValue("@SHIPCOND", idoc?.E1EDL20.VSBED ?? string.Empty);

                    command.Parameters.AddWithValue("@VEHICLEI", string.Empty);

                    try
                    {
                        // These chains reach Z1EDLCARRIER through E1EDL24 without null checks, so
                        // a missing segment throws here; the catch then supplies empty strings for
                        // both carrier columns.
                        command.Parameters.AddWithValue("@CARNO", idoc?.E1EDL20.E1EDL24.Z1EDLCARRIER.LIFNR ?? string.Empty);
                        command.Parameters.AddWithValue("@CARRIER", idoc?.E1EDL20.E1EDL24.Z1EDLCARRIER.NAME1 ?? string.Empty);
                    }
                    catch (Exception)
                    {
                        command.Parameters.AddWithValue("@CARNO", string.Empty);
                        command.Parameters.AddWithValue("@CARRIER", string.Empty);
                    }

                    command.Parameters.AddWithValue("@CARARV", string.Empty);

                    // Parameters from E1EDL24 element for material
                    command.Parameters.AddWithValue("@MATCODE", idoc?.E1EDL20.E1EDL24?.MATNR ?? string.Empty);
                    command.Parameters.AddWithValue("@MATDESC", idoc?.E1EDL20.E1EDL24?.ARKTX ?? string.Empty);

                    // Customer details
                    command.Parameters.AddWithValue("@CUSTNAME", customer.NAME1 ?? "NO NAME");
                    // Each address field falls back to a fixed placeholder text such as "NO CITY"
                    // when it is null.
                    command.Parameters.AddWithValue("@CUSTCITY", customer.CITY1 ?? "NO CITY");
                    command.Parameters.AddWithValue("@COUNTRY", customer.COUNTRY1 ?? "NO COUNTRY");
                    command.Parameters.AddWithValue("@CUSTPO", customer.POSTLCOD1 ?? "NO POSTAL");

                    // Quantity
                    command.Parameters.AddWithValue("@LOADAMT", idoc?.E1EDL20.E1EDL24?.LFIMG ?? "0"); // Ensure zero if null

                    // Other fixed parameters
                    command.Parameters.AddWithValue("@MAXWGT", GetParameter("SQL_MAXWGT", "0"));
                    command.Parameters.AddWithValue("@LOADFLAG", GetParameter("SQL_LOADFLAG", "0"));
                    command.Parameters.AddWithValue("@COMMENTS", GetParameter("SQL_COMMENTS", string.Empty));

                    // Last parameters
                    command.Parameters.AddWithValue("@CUSTNO", customer.PARTNERID ?? "NO ID");
                    command.Parameters.AddWithValue("@ACTIVE", GetParameter("SQL_ACTIVE", "0"));

                    try
                    {
                        // Every parameter's name, value length and value is logged before
                        // execution; on a SqlException the same listing is written again at error
                        // level after the message.
                        foreach (SqlParameter param in command.Parameters)
                        {
                            if (param.Value != null)
                            {
                                LoggingHelper<IXNONIX_SAP_IN_JOB>.LogInformation($"Parameter: {param.ParameterName}, Value Length: {param.Value.ToString().Length}, Value: {param.Value}", true);
                            }
                            else
                            {
                                LoggingHelper<IXNONIX_SAP_IN_JOB>.LogInformation($"Parameter: {param.ParameterName}, Value is NULL", true);
                            }
                        }
                        command.ExecuteNonQuery();
                    }
                    catch (SqlException ex)
                    {
                        LoggingHelper<IXNONIX_SAP_IN_JOB>.LogError($"SQL Error: {ex.Message}", false);
                        foreach (SqlParameter param in command.Parameters)
                        {
                            if (param.Value != null)
                            {
                                LoggingHelper<IXNONIX_SAP_IN_JOB>.LogError($"Parameter: {param.ParameterName}, Value Length: {param.Value.ToString().Length}, Value: {param.Value}", false);
                            }
                            else
                            {
                                LoggingHelper<IXNONIX_SAP_IN_JOB>.LogError($"Parameter: {param.ParameterName}, Value is NULL", false);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LoggingHelper<IXNONIX_SAP_IN_JOB>.LogError($"General Error: {ex.Message}", false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Handle any exceptions
                LoggingHelper<IXNONIX_SAP_IN_JOB>.LogError(ex.Message, false);
            }

        }



        /// <summary>
        /// Removes every ORDERS row whose ORDERNO equals the trimmed id; for example " 0080001234 "
        /// matches "0080001234". A null id makes Trim throw, and the catch logs it, so nothing is
        /// deleted.
        /// </summary>
        private void DeleteRecord(string? recordId, SqlConnection connection)
        {
            try
            {
                LoggingHelper<IXNONIX_SAP_IN_JOB>.LogInformation("Deleting record "+recordId, false);
                string deleteQuery = "DELETE [dbo].[ORDERS] where ORDERNO = @ORDERNO";
                using (SqlCommand command = new SqlCommand(deleteQuery, connection))
                {
                    command.Parameters.AddWithValue("@ORDERNO",recordId.Trim());
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<IXNONIX_SAP_IN_JOB>.LogError(ex.Message, false);
            }
        }        

        /// <summary>
        /// If the PROCESSED folder cannot be had, the file stays in NEXT. The Ticks prefix keeps a
        /// file from clashing with one of the same name processed earlier, since File.Move throws
        /// when the target exists; order.xml becomes PROCESSED/&lt;ticks&gt;_order.xml.
        /// </summary>
        private void MoveProcessedFile(string file)
        {
            string processedFolder = CheckProcessedFolder() ?? string.Empty;
            if(string.IsNullOrEmpty(processedFolder))
                return;

            try
            {
                string fileName = Path.GetFileName(file);
                string destinationPath = Path.Combine(processedFolder,  $"{DateTime.Now.Ticks}_{fileName}");

                File.Move(file, destinationPath);
            }
            catch(Exception ex)
            {
                LoggingHelper<IXNONIX_SAP_IN_JOB>.LogError(ex.Message, false);
            }
        }

        /// <summary>
        /// Returns InFilePath joined with PROCESSED and creates that folder on first use. A failed
        /// creation returns an empty string without logging, and MoveProcessedFile treats that as a
        /// reason to skip the move.
        /// </summary>
        private string CheckProcessedFolder()
        {
            try
            {
                string processedFolder = Path.Combine(Parameters?["InFilePath"] ?? string.Empty,"PROCESSED");
                if(!Directory.Exists(processedFolder))
                {
                    try
                    {
                        Directory.CreateDirectory(processedFolder);
                    }
                    catch(Exception)
                    {
                        return string.Empty;
                    }
                }
                return processedFolder;
            }
            catch(Exception ex)
            {
                LoggingHelper<IXNONIX_SAP_IN_JOB>.LogError(ex.Message??"", false);
            }
            return string.Empty;
        }

        /// <summary>
        /// Nothing moves unless both folders exist. Only top-level files move, and they keep their
        /// names. If NEXT already holds a file with the same name, File.Move throws, the error is
        /// logged and that file stays in InFilePath.
        /// </summary>
        private void MoveFilesToNextFolder(string from ,string to)
        {
            if(Directory.Exists(from) && Directory.Exists(to))
            {
                foreach (var file in Directory.EnumerateFiles(from))
                {
                    try
                    {
                        // Move the file
                        string fileName = Path.GetFileName(file);
                        string destFilePath = Path.Combine(to, fileName);

                        File.Move(file, destFilePath);

                    }
                    catch (Exception ex)
                    {
                        LoggingHelper<IXNONIX_SAP_IN_JOB>.LogError(ex.Message, false);
                    }
                }
            }
        }

        /// <summary>
        /// Follows the same pattern as CheckProcessedFolder for the NEXT subfolder; an empty return
        /// tells Tick to stop before moving anything.
        /// </summary>
        private string CheckNextFolder()
        {
            try
            {
                var nextFolder = Path.Combine(Parameters?["InFilePath"] ?? string.Empty,"NEXT");
                if (!Directory.Exists(nextFolder))
                {
                    try
                    {
                        Directory.CreateDirectory(nextFolder);
                    }
                    catch(Exception)
                    {
                        return string.Empty;
                    }
                }
                return nextFolder;
            }
            catch(Exception ex)
            {
                LoggingHelper<IXNONIX_SAP_IN_JOB>.LogError(ex.Message ?? "", false);
            }
            return string.Empty;
        }

        /// <summary>
        /// Any stops at the first file found. A missing folder or an empty InFilePath makes
        /// EnumerateFiles throw; the error is logged and false comes back, so the tick does
        /// nothing.
        /// </summary>
        private bool DoWeHaveFiles()
        {
            try
            {
                // Iterate over files
                return Directory.EnumerateFiles(Parameters?["InFilePath"] ?? string.Empty).Any();
            }
            catch(Exception ex)
            {
                LoggingHelper<IXNONIX_SAP_IN_JOB>.LogError(ex.Message ?? "", false);
            }
            return false;
        }
    }
}
