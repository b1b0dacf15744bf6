/*
 * Exports scale weighings for active orders as XML delivery files, one file per order, on each
 * timer tick. Tick makes sure the output folder exists. ProcessData then reads up to 100 active
 * orders not yet listed in ORDERS_PROCESSED and pairs each with its latest 'C' SCALE row in an
 * E1EDL20 record. Each record is serialized into OutFilePath, and only when that write succeeds is
 * the order's ORDERIDNO inserted into ORDERS_PROCESSED. That table is the state carried between
 * ticks and keeps an order from being exported twice. Settings are read from Parameters.
 */
using BRIBERIX.Core.Agent.Jobs.IXNONIX.OUT;
using BRIBERIX.Core.Agent.Runtime;
using BRIBERIX.Core.Helper.Logging;
using Microsoft.Extensions.Configuration;
using System.Data.SqlClient;
using System.Xml.Serialization;

namespace BRIBERIX.Core.Agent.Jobs.IXNONIX
{
    public class IXNONIX_SAP_OUT_JOB : BaseJob
    {
        public IXNONIX_SAP_OUT_JOB(string agentHash, IConfigurationRoot configuration) : base(agentHash, configuration)
        {
            configuration.Reload();
        }

        public override Task Tick()
        {
            try
            {
                // When CheckFireAndForget returns true the tick does no work; the return still
                // passes through the finally, so EndTick runs although StartTick was not called.
                if (CheckFireAndForget()) return Task.CompletedTask;
                StartTick();

                // The folder is prepared first because SaveFile writes straight into OutFilePath
                // and does not create it.
                CreateOutFilePath();
                ProcessData();

            }
            catch (Exception g)
            {
                // An exception escaping the steps above ends this tick after logging; orders not
                // yet inserted into ORDERS_PROCESSED are selected again on the next tick.
                LoggingHelper<IXNONIX_SAP_OUT_JOB>.LogError(g.Message ?? "");
            }
            finally
            {
                EndTick();
            }

            return Task.CompletedTask;
        }

        private void ProcessData()
        {
            // A null Parameters or a null value gives an empty string, which stops the run here
            // before any connection is opened.
            string connectionString = Parameters?["ConnectionString"] ?? string.Empty;
            if (string.IsNullOrEmpty(connectionString))
            {
                LoggingHelper<IXNONIX_SAP_OUT_JOB>.LogError("No ConnectionString cannot process IXNONIX SAP [OUT] files");
                return;
            }

            using var connection = new SqlConnection(connectionString);
            connection.Open();

            // An order is recorded as reported only once its file is saved, so an order with no
            // scale transaction yet, or whose file fails to save, comes back on the next tick.
            var data = GetData(connection);
            foreach (var record in data)
            {
                // ORDERIDNO, not the order number used for the file name, is what goes into
                // ORDERS_PROCESSED, and it is the column the GetData query checks.
                if (SaveFile(record)) MarkRecordAsProcessed(record.ORDERIDNO);
            }
        }

        /// <summary>
        /// Opens its own connection from the same connection string. An empty id is skipped and any
        /// database error is swallowed without logging; in both cases the order is not recorded, so
        /// GetData selects it again next tick and its file is written again.
        /// </summary>
        private void MarkRecordAsProcessed(string orderIdNo)
        {
            if (string.IsNullOrEmpty(orderIdNo))
            {
                return;
            }

            try
            {

                var query = "INSERT INTO ORDERS_PROCESSED (ORDERIDNO) VALUES (@ORDERIDNO)";
                using var connection = new SqlConnection(Parameters?["ConnectionString"] ?? string.Empty);
                connection.Open();
                using var command = new SqlCommand(query, connection);
                command.Parameters.AddWithValue("@ORDERIDNO", orderIdNo);
                command.ExecuteNonQuery();


            }
            catch (Exception)
            {
            }
        }

        private void MarkOrderIdNoAsProcessed(string orderidno)
        {
            using var connection = new SqlConnection(Parameters?["ConnectionString"] ?? string.Empty);
            connection.Open();
            var query = "UPDATE ORDERS SET Active='1' WHERE ORDERIDNO = @ORDERIDNO";
            using var command = new SqlCommand(query, connection);
            command.Parameters.AddWithValue("@ORDERIDNO", (object)orderidno ?? DBNull.Value);
            command.ExecuteNonQuery();

        }

        /// <summary>
        /// Writes the record to &lt;OutFilePath&gt;/&lt;VBELN&gt;.xml, replacing any file already
        /// there with that name. It returns false instead of throwing on any error, so ProcessData
        /// leaves the order unrecorded. With an empty OutFilePath the file lands in the process's
        /// current directory.
        /// </summary>
        private bool SaveFile(OUT.E1EDL20 record)
        {
            try
            {
                // do our serialization
                XmlSerializer _serializer = new(typeof(OUT.E1EDL20));
                using TextWriter writer = new StreamWriter(Path.Combine(Parameters?["OutFilePath"] ?? string.Empty, record.VBELN + ".xml"));
                _serializer.Serialize(writer, record);
                return true;
            }
            catch (Exception e)
            {
                LoggingHelper<IXNONIX_SAP_OUT_JOB>.LogError("An error occurred while saving the file: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Builds at most 100 records. The ORDERS query returns the unexported active orders with
        /// the highest ORDERIDNO first, and each order yields one record if SCALE holds a matching
        /// 'C' row and none otherwise. Errors are caught per order and per scale row and only
        /// logged, so one bad row does not stop the rest. Example: 250 waiting orders that all have
        /// scale rows are exported over three ticks of 100, 100 and 50.
        /// </summary>
        private List<OUT.E1EDL20> GetData(SqlConnection connection)
        {
            List<OUT.E1EDL20> data = [];
            // Runs before the SELECT because that query refers to ORDERS_PROCESSED.
            MakeSureOurTableExists(connection);
            var query = "SELECT TOP 100 * FROM ORDERS o WHERE Active='1' AND NOT EXISTS(SELECT 1 FROM ORDERS_PROCESSED op WHERE o.ORDERIDNO = op.ORDERIDNO) ORDER BY ORDERIDNO DESC";
            using (var command = new SqlCommand(query, connection))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    try
                    {

                        // get the data we need from the secondary table
                        using var conn = new SqlConnection(Parameters?["ConnectionString"] ?? string.Empty);
                        conn.Open();
                        // Takes only the latest 'C' transaction for the order number. An order
                        // with none gives no record.
                        var q = "SELECT TOP 1 * FROM SCALE WHERE ORDERNO = @ORDERNO AND TRANTYPE='C' order by ORDERIDNO desc";
                        using var comand = new SqlCommand(q, conn);
                        // Spaces around ORDERS.ORDERNO are removed before it is compared with
                        // SCALE.ORDERNO; a null value becomes an empty string.
                        comand.Parameters.AddWithValue("@ORDERNO", reader["ORDERNO"].ToString()?.Trim() ?? string.Empty);

                        using var red = comand.ExecuteReader();

                        while (red.Read())
                        {
                            try
                            {
                                // get the data
                                var d = new OUT.E1EDL20
                                {
                                    ORDERIDNO = reader["ORDERIDNO"].ToString() ?? string.Empty,
                                    VBELN = reader["ORDERNO"].ToString() ?? string.Empty,
                                    BTGEW = red["LOADAMT"].ToString() ?? string.Empty,
                                    NTGEW = red["TRANSNET"].ToString() ?? string.Empty,
                                    GEWEI = red["GROSSWGT"].ToString() ?? string.Empty,
                                    VOLUM = red["LOADAMT"].ToString() ?? string.Empty,
                                    PODAT = red["DATEOUT"].ToString() ?? string.Empty,
                                    POTIM = red["TIMEOUT"].ToString() ?? string.Empty
                                };

                                // do the seals
                                List<string> seals = [];
                                // Reads columns s1 to s18. If the SCALE row lacks one of them the
                                // reader's indexer throws, the throw is swallowed, and only the
                                // columns present are collected.
                                for (int i = 0; i < 18; i++)
                                {
                                    try
                                    {
                                        seals.Add(red["s" + (i + 1)].ToString()?.Trim() ?? string.Empty);
                                    }
                                    catch (Exception) { }
                                }

                                // add the line items
                                d.E1EDL24 = [];

                                // Each record gets exactly one line item, built from the same
                                // SCALE row. SEALS joins the non-empty trimmed seals with commas:
                                // s1 "A1", s2 empty and s3 "B2" give "A1,B2".
                                d.E1EDL24.Add(new OUT.E1EDL24
                                {
                                    POSNR = red["ORDERID"].ToString() ?? string.Empty,
                                    MATNR = red["MATCODE"].ToString() ?? string.Empty,
                                    LFIMG = red["LOADAMT"].ToString() ?? string.Empty,
                                    MEINS = red["UOM"].ToString() ?? string.Empty,
                                    NTGEW = red["TRANSNET"].ToString() ?? string.Empty,
                                    BRGEW = red["GROSSWGT"].ToString() ?? string.Empty,
                                    GEWEI = red["GROSSWGT"].ToString() ?? string.Empty,
                                    SEALS = string.Join(",", seals.Where(c => !string.IsNullOrEmpty(c))),
                                    NBRPLATE_TRACTORNBR = red["vehiclei"].ToString() ?? string.Empty,
                                    TRAILERNBR = red["trailer"].ToString() ?? string.Empty
                                });

                                // add the record
                                data.Add(d);

                            }
                            catch (Exception ee)
                            {
                                LoggingHelper<IXNONIX_SAP_OUT_JOB>.LogError(ee.Message);
                            }
                        }

                        // close the connections
                        if (red != null)
                        {
                            red.Close();
                            red.Dispose();
                        }

                        if (comand != null)
                        {
                            conn.Close();
                            comand.Dispose();
                        }
                    }
                    catch (Exception e)
                    {
                        // An error here drops only this order, and the outer loop moves on to the
                        // next ORDERS row.
                        LoggingHelper<IXNONIX_SAP_OUT_JOB>.LogError(e.Message);
                    }
                }
            }

            return data;
        }
        private void MakeSureOurTableExists(SqlConnection connection)
        {
            DatabaseHelper.VerifyAndCreateOrdersProcessedTable(connection, false);
        }

        /// <summary>
        /// A failure to create the folder is only logged and the tick goes on; for a path that
        /// cannot be created, SaveFile fails too and the orders stay unrecorded.
        /// </summary>
        private void CreateOutFilePath()
        {
            if (CheckOutFilePath())
            {
                return;
            }

            try
            {
                Directory.CreateDirectory(Parameters?["OutFilePath"] ?? string.Empty);
            }
            catch (Exception e)
            {
                LoggingHelper<IXNONIX_SAP_OUT_JOB>.LogError(e.Message ?? "");
            }
        }
        /// <summary>
        /// Returns false both when the folder is absent and when the check throws, so either case
        /// leads to an attempt to create it.
        /// </summary>
        private bool CheckOutFilePath()
        {
            try
            {
                return Directory.Exists(Parameters?["OutFilePath"] ?? string.Empty);
            }
            catch (Exception e)
            {
                LoggingHelper<IXNONIX_SAP_OUT_JOB>.LogError(e.Message ?? "");
            }

            return false;
        }
    }
}
