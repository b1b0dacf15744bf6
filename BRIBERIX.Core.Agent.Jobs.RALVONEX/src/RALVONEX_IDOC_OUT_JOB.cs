/*
 * Each tick moves delivery documents out for rows queued in the ordertransfer table. When that
 * table has rows, the job makes sure an OUT folder exists under InFilePath and reads every row.
 * For each row it looks for the received delivery XML in PROCESSED whose delivery number matches
 * the row's order number. It rewrites that document's control record, fills three handling-unit
 * fields from the row and writes the result to OUT. Then it moves the source file into SENT and
 * deletes the row. The steps share only Parameters["ConnectionString"] and
 * Parameters["InFilePath"], and a row is deleted only after its file has been written.
 */
using System.Data;
using System.Xml.Serialization;
using BRIBERIX.Core.Agent.Runtime;
using BRIBERIX.Core.Helper.Logging;
using Microsoft.Extensions.Configuration;
using System.Data.SqlClient;

namespace BRIBERIX.Core.Agent.Jobs.RALVONEX;

public class RALVONEX_IDOC_OUT_JOB : BaseJob
{
    public RALVONEX_IDOC_OUT_JOB(string agentHash, IConfigurationRoot configuration) : base(agentHash, configuration)
    {
        // Reloads the configuration providers once, when the job is created, so the values the
        // base class reads are current at that point.
        configuration.Reload();
    }
    /// <summary>
    /// Runs synchronously and always returns a completed task; exceptions are logged here rather
    /// than surfacing to the caller.
    /// </summary>
    public override Task Tick()
    {
        try
        {
            // The check runs before StartTick, but the finally block still calls EndTick on this
            // early return, as it does on every path out of the try.
            if (CheckFireAndForget()) return Task.CompletedTask;
            StartTick(true);
            // The row count is checked first, so the OUT folder is not created on ticks where the
            // table is empty.
            if (DoWeHaveRecords())
            {
                LoggingHelper.LogInformation("We have records we are moving on!");
                var outFolder = CheckOutFolder();
                // Folder creation failed, so the tick ends without touching the table or any
                // files.
                if (string.IsNullOrEmpty(outFolder))
                {
                    return Task.CompletedTask;
                }
                // ProcessFiles only checks that this OUT path exists; SaveOutXml builds the
                // PROCESSED, OUT and SENT paths itself from InFilePath.
                ProcessFiles(outFolder);
            }
        }
        catch (Exception ex)
        {
            LoggingHelper.LogError(ex.Message);
        }
        finally
        {
            EndTick(true);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns false when the connection string is missing or on any database exception, after
    /// logging it, so a database outage only skips the tick.
    /// </summary>
    private bool DoWeHaveRecords()
    {
        string connectionString = Parameters?["ConnectionString"] ?? String.Empty;
        if (string.IsNullOrEmpty(connectionString))
        {
            LoggingHelper.LogError("No ConnectionString cannot process SAP files");
            return false;
        }
        
        try
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                using (SqlCommand command = new SqlCommand("SELECT COUNT(*) FROM [dbo].[ordertransfer]", connection))
                {
                    var count = command.ExecuteScalar();
                    // COUNT(*) returns a single number, which Convert.ToInt32 turns into an int;
                    // any row at all lets the tick go on.
                    return count != null && Convert.ToInt32(count) > 0;
                }
            }
        }
        catch (Exception ex)
        {
            LoggingHelper.LogError(ex.Message);
        }
        return false;
    }

    /// <summary>
    /// The reader stays open for the whole loop, so each delete runs on a separate connection
    /// inside DeleteRecord.
    /// </summary>
    private void ProcessFiles(string path)
    {
        if (Directory.Exists(path))
        {
            string connectionString = Parameters?["ConnectionString"] ?? String.Empty;
            if (string.IsNullOrEmpty(connectionString))
            {
                LoggingHelper.LogError("No ConnectionString cannot process SAP files");
                return;
            }
            
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                using (SqlCommand command = new SqlCommand("SELECT * FROM [dbo].[ordertransfer]", connection))
                {
                    if (connection.State != ConnectionState.Open)
                    {
                        connection.Open();
                    }
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // A NULL column comes back as DBNull, whose ToString is the empty
                            // string, so these values are empty rather than null.
                            string ordtransid = reader["ordtransid"].ToString();
                            string orderno = reader["orderno"].ToString();
                            string grosswgt = reader["grosswgt"].ToString();
                            string transnet = reader["transnet"].ToString();
                            string volumelimit = reader["volumelimit"].ToString();
                            string tolerance = reader["tolerance"].ToString();
                            string documentid = reader["documentid"].ToString();
                            string locationid = reader["locationid"].ToString();
                            string docrefno = reader["docrefno"].ToString();
                            string underlimit = reader["underlimit"].ToString();
                            string seqnum = reader["seqnum"].ToString();
                            // An exception from SaveOutXml, such as a missing PROCESSED folder, is
                            // not caught here; it ends the loop and reaches Tick's catch, so the
                            // remaining rows wait for the next tick.
                            LoggingHelper.LogInformation($"Processing order {ordtransid}: {orderno}");
                            // The row is deleted only when SaveOutXml wrote the order's file. A
                            // row whose delivery is not in PROCESSED yet, or a throw, leaves it
                            // for the next tick.
                            if (SaveOutXml(ordtransid, orderno, grosswgt, transnet, volumelimit, tolerance, documentid, locationid, docrefno, underlimit, seqnum))
                                DeleteRecord(connectionString, ordtransid);
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// Opens its own connection because the connection in ProcessFiles is still held by its open
    /// reader.
    /// </summary>
    private void DeleteRecord(string connectionString, string orderId)
    {
        using (SqlConnection connection = new SqlConnection(connectionString))
        {
            // A row with an empty ordtransid is never deleted and is picked up again on every
            // tick.
            if (string.IsNullOrEmpty(orderId)) return;
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }
            using (SqlCommand command = new SqlCommand("DELETE FROM [dbo].[ordertransfer] WHERE ordtransid = @orderId", connection))
            {
                // The id is sent as a parameter, and surrounding spaces in the read value are
                // removed before the match.
                command.Parameters.AddWithValue("@orderId", orderId.Trim());
                command.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// This searches PROCESSED for the received delivery whose VBELN equals orderNo. It writes the
    /// changed document to OUT and then files the source in SENT. It returns whether it wrote the
    /// document.
    /// </summary>
    private bool SaveOutXml(string orderId, string orderNo, string grosswgt, string transnet, string volumelimit, string tolerance, string documentid, string locationid, string docrefno, string underlimit, string seqnum)
    {
        bool found = false;
        var remove = new List<string>();
        // Directory.GetFiles throws if PROCESSED does not exist; without InFilePath the path is
        // just "PROCESSED", relative to the working directory.
        foreach (var file in Directory.GetFiles(Path.Combine(Parameters?["InFilePath"] ?? string.Empty, "PROCESSED")))
        {
            var fileContent = File.ReadAllText(file);
            var serializer = new XmlSerializer(typeof(DELVRY03));
            using (var reader = new StringReader(fileContent))
            {
                DELVRY03? order;
                string vbeln;
                try
                {
                    // A root element that is not a DELVRY03 gives null here, and the dereference
                    // on the next line then throws into the catch below.
                    order = serializer.Deserialize(reader) as DELVRY03;
                    vbeln = order.IDOC.E1EDL20.VBELN.Trim();
                }
                catch (Exception ex)
                {
                    // A file that is no delivery document with a delivery number goes to ERROR, as
                    // in the IN job, so it can't stop the other files and orders.
                    MoveErrorFile(file);
                    LoggingHelper.LogError(ex.Message);
                    continue;
                }
                LoggingHelper.LogInformation($"Processing file {file} - for {orderNo.Trim()} checking {vbeln}");
                // This is an exact comparison after trimming whitespace only. For example, VBELN
                // "0080001234 " becomes "0080001234", which does not match an orderno of
                // "80001234".
                if (vbeln == orderNo.Trim())
                {
                    found = true;
                    // The direction and message type are overwritten with fixed values before the
                    // document is written back out.
                    order.IDOC.EDIDC40.DIRECT = "2";
                    order.IDOC.EDIDC40.MESTYP = "Z_ZBLK_ZZBLK";
                    // The tuple assignments swap sender and receiver, so SNDPOR "A" and RCVPOR "B"
                    // become SNDPOR "B" and RCVPOR "A". A null port, partner type or partner
                    // number makes Trim throw outside the try, which ends the tick.
                    var EDIDC = order.IDOC.EDIDC40;
                    (EDIDC.SNDPOR, EDIDC.RCVPOR) = (EDIDC.RCVPOR.Trim(), EDIDC.SNDPOR.Trim());
                    (EDIDC.SNDPRT, EDIDC.RCVPRT) = (EDIDC.RCVPRT.Trim(), EDIDC.SNDPRT.Trim());
                    (EDIDC.SNDPRN, EDIDC.RCVPRN) = (EDIDC.RCVPRN.Trim(), EDIDC.SNDPRN.Trim());
                    // The document id, gross weight and sequence number from the row go into the
                    // E1EDL37 segment.
                    order.IDOC.E1EDL20.E1EDL37.EXIDV = documentid?.Trim() ?? string.Empty;
                    order.IDOC.E1EDL20.E1EDL37.NTGEW = grosswgt?.Trim() ?? "0";
                    order.IDOC.E1EDL20.E1EDL37.EXIDV2 = seqnum?.Trim() ?? string.Empty;
                    var xmlContent = SerializeToXml(order);
                    var outputPath = Path.Combine(Parameters?["InFilePath"] ?? string.Empty, "OUT");
                    // A ticks prefix keeps names apart across writes, for example
                    // 638500000000000000_80001234.xml.
                    var outputFile = Path.Combine(outputPath, $"{DateTime.Now.Ticks}_{orderNo.Trim()}.xml");
                    // XmlSerializer writing to a StringWriter declares encoding="utf-16", so
                    // writing the file as UTF-16 keeps the bytes and the declaration in agreement.
                    File.WriteAllText(outputFile, xmlContent, System.Text.Encoding.Unicode);
                    remove.Add(file);
                    // Only the first matching file is used; any other file with the same delivery
                    // number stays in PROCESSED.
                    break;
                }
            }
        }

        if (!found)
        {
            LoggingHelper.LogError($"Could not find order {orderNo} in the processed folder");
            return false;
        }else
        {
            // A failed move is only logged, so the method still returns true and the row is
            // deleted even if the source file stays in PROCESSED.
            remove.ForEach(f => MoveToSentFolder(f));
            return true;
        }
    }

    private void MoveToSentFolder(string f)
    {
        // If SENT cannot be created, the method returns without moving the file or logging
        // anything.
        var sentFolder = CheckSentFolder() ?? string.Empty;
        if (string.IsNullOrEmpty(sentFolder)) return;
        try
        {
            var fileName = Path.GetFileName(f);
            // The ticks prefix avoids a clash with an earlier file of the same name, because
            // File.Move throws when the target already exists.
            var destPath = Path.Combine(sentFolder, $"{DateTime.Now.Ticks}_{fileName}");
            File.Move(f, destPath);
        }
        catch (Exception ex)
        {
            LoggingHelper.LogError(ex.Message);
        }
    }
    
    /// <summary>
    /// Creates a new serializer on each call and returns the whole document as one string.
    /// </summary>
    private string SerializeToXml(DELVRY03 sapOut)
    {
        var serializer = new XmlSerializer(typeof(DELVRY03));
        using (var stringWriter = new StringWriter())
        {
            serializer.Serialize(stringWriter, sapOut);
            return stringWriter.ToString();
        }
    }

    /// <summary>
    /// Works like MoveToSentFolder but targets ERROR; when that folder cannot be created, the bad
    /// file stays in PROCESSED and is read again on the next tick.
    /// </summary>
    private void MoveErrorFile(string file)
    {
        var errFolder = CheckErrorFolder() ?? string.Empty;
        if (string.IsNullOrEmpty(errFolder)) return;
        try
        {
            var fileName = Path.GetFileName(file);
            var destPath = Path.Combine(errFolder, $"{DateTime.Now.Ticks}_{fileName}");
            File.Move(file, destPath);
        }
        catch (Exception ex)
        {
            LoggingHelper.LogError(ex.Message);
        }
    }

    /// <summary>
    /// Moves a file into PROCESSED under a ticks-prefixed name and logs any failure from the move.
    /// </summary>
    private void MoveProcessedFile(string file)
    {
        var processedFolder = CheckProcessedFolder() ?? string.Empty;
        if (string.IsNullOrEmpty(processedFolder)) return;
        try
        {
            var fileName = Path.GetFileName(file);
            var destPath = Path.Combine(processedFolder, $"{DateTime.Now.Ticks}_{fileName}");
            File.Move(file, destPath);
        }
        catch (Exception ex)
        {
            LoggingHelper.LogError(ex.Message);
        }
    }

    /// <summary>
    /// Returns InFilePath/ERROR, creating it when missing, or the empty string when creation or
    /// path building fails. Callers treat the empty string as "skip".
    /// </summary>
    private string CheckErrorFolder()
    {
        try
        {
            var path = Path.Combine((Parameters?["InFilePath"] ?? string.Empty), "ERROR");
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
            LoggingHelper.LogError(e.Message??"");
        }

        return string.Empty;
    }

    /// <summary>
    /// Same pattern as CheckErrorFolder, for the PROCESSED subfolder.
    /// </summary>
    private string CheckProcessedFolder()
    {
        
        try
        {
            var path = Path.Combine((Parameters?["InFilePath"] ?? string.Empty), "PROCESSED");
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
            LoggingHelper.LogError(e.Message??"");
        }

        return string.Empty;
    }

    /// <summary>
    /// Same pattern, for OUT. Tick treats an empty result as a reason to stop the tick.
    /// </summary>
    private string CheckOutFolder()
    {
        
        try
        {
            var path = Path.Combine((Parameters?["InFilePath"] ?? string.Empty), "OUT");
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
            LoggingHelper.LogError(e.Message??"");
        }

        return string.Empty;
    }
    
    /// <summary>
    /// Same pattern, for SENT.
    /// </summary>
    public string CheckSentFolder()
    {
        
        try
        {
            var path = Path.Combine((Parameters?["InFilePath"] ?? string.Empty), "SENT");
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
            LoggingHelper.LogError(e.Message??"");
        }

        return string.Empty;
    }

    /// <summary>
    /// Moves every file and keeps its name, without a prefix, so a name that already exists in the
    /// target throws. That failure is logged and the loop goes on with the next file. Nothing
    /// happens unless both folders already exist.
    /// </summary>
    private void MoveFilesToFolder(string from, string to)
    {
        if (Directory.Exists(from) &&  Directory.Exists(to))
        {
            foreach (var file in Directory.EnumerateFiles(from))
            {
                try
                {
                    var fileName = Path.GetFileName(file);
                    var destPath = Path.Combine(to, fileName);
                    File.Move(file, destPath);
                }
                catch (Exception ex)
                {
                    LoggingHelper.LogError(ex.Message);
                }
            }
        }
    }
}
