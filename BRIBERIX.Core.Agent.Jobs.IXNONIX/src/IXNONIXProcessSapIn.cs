/*
 * Polls a configured folder and imports the XML files found there as rows in the ORDERS table.
 * Each tick moves files from the folder root into a TOPROCESS subfolder and deserializes each
 * staged file. It inserts one row per E1ADRM1 entry inside a single transaction, and after a
 * successful commit moves the file into a PROCESSED subfolder under a tick-stamped name. A file
 * that deserializes to null stays in TOPROCESS and is tried again on later ticks. The remaining
 * classes are XmlSerializer mappings: the XmlElement or XmlAttribute name on each property ties it
 * to part of the document.
 */
using System.Data.SqlClient;
using System.Xml.Serialization;
using BRIBERIX.Core.Agent.Runtime;
using BRIBERIX.Core.Helper.Logging;
using Microsoft.Extensions.Configuration;

namespace BRIBERIX.Core.Agent.Jobs.IXNONIX
{
    public class IXNONIXProcessSapIn : BaseJob
    {
        /// <summary>
        /// Files go from the root of FolderPath into TOPROCESS before parsing, and from TOPROCESS
        /// into PROCESSED only after their rows are committed.
        /// </summary>
        public const string FolderProcessName = "PROCESSED";
        public const string FolderToProcessFilesName = "TOPROCESS";

        /// <summary>
        /// Reloads the configuration sources once, when the job is constructed.
        /// </summary>
        public IXNONIXProcessSapIn(string agentHash, IConfigurationRoot configuration)
            : base(agentHash, configuration)
        {
            configuration.Reload();
        }

        /// <summary>
        /// Reassigned from Parameters at the start of each tick. It becomes empty when Parameters
        /// or its FolderPath value is null.
        /// </summary>
        public string FolderPath { get; set; }

        public override async Task Tick()
        {
            // When CheckFireAndForget returns true, the tick returns before StartTick and before
            // the try block, so EndTick is not called for that tick.
            if (CheckFireAndForget())
                return;
            StartTick();
            // Every path after StartTick passes through the finally block and reaches EndTick,
            // including the early returns when a subfolder cannot be created.
            try
            {
                // An empty path, or one that does not exist, makes the tick skip all work without
                // logging anything.
                FolderPath = Parameters?["FolderPath"] ?? string.Empty;

                // CHECK DIRECTORY EXISTS
                if (!string.IsNullOrEmpty(FolderPath) && Directory.Exists(FolderPath))
                {
                    // JOIN FOLDER PATH/TOPROCESS
                    var folderToProcessPath = Path.Combine(FolderPath, FolderToProcessFilesName);

                    // JOIN FOLDER PATH/PROCESSED
                    var folderProcessedPath = Path.Combine(FolderPath, FolderProcessName);

                    // VERIFY FOLDER TOPROCESS
                    if (!Directory.Exists(folderToProcessPath))
                    {
                        // If TOPROCESS cannot be created the tick stops, because the next step
                        // moves files into it.
                        try
                        {
                            Directory.CreateDirectory(folderToProcessPath);
                        }
                        catch (Exception ex)
                        {
                            LoggingHelper<IXNONIXProcessSapIn>.LogError(ex.Message);
                            return;
                        }
                    }

                    // VERIFY FOLDER PROCESSED
                    if (!Directory.Exists(folderProcessedPath))
                    {
                        // PROCESSED is created before any file is imported, so the move after a
                        // successful import always has a target directory.
                        try
                        {
                            Directory.CreateDirectory(folderProcessedPath);
                        }
                        catch (Exception ex)
                        {
                            LoggingHelper<IXNONIXProcessSapIn>.LogError(ex.Message);
                            return;
                        }
                    }

                    // VERIFY FILES IN FOLDER
                    bool filesInFolder = Directory.EnumerateFiles(FolderPath).Any();
                    // EnumerateFiles lists only files directly in FolderPath, not subdirectories,
                    // so TOPROCESS, PROCESSED and their contents are not picked up by this loop.
                    if (filesInFolder)
                    {
                        // Loop through files and move them
                        foreach (string file in Directory.EnumerateFiles(FolderPath))
                        {
                            string fileName = Path.GetFileName(file);
                            string destFile = Path.Combine(folderToProcessPath, fileName);
                            // File.Move does not overwrite. If TOPROCESS already holds a file with
                            // the same name, the move throws, the error is logged, and the file
                            // stays in the root to be tried again on the next tick.
                            try
                            {
                                File.Move(file, destFile);
                            }
                            catch (Exception ex)
                            {
                                LoggingHelper<IXNONIXProcessSapIn>.LogError(ex.Message);
                            }
                        }
                    }

                    // VERIFY FILES IN FOLDER TOPROCESS
                    bool filesInProcessedFolder = Directory
                        .EnumerateFiles(folderToProcessPath)
                        .Any();
                    // TOPROCESS is enumerated as it is now. Files left there by earlier ticks are
                    // processed together with the ones just moved in.
                    if (filesInProcessedFolder)
                    {
                        // Loop through files, process them and move them
                        foreach (string file in Directory.EnumerateFiles(folderToProcessPath))
                        {
                            // A false result, which happens when deserialization yields null,
                            // leaves the file in TOPROCESS. Exceptions from ProcessFile are not
                            // caught in this loop; they reach the outer catch, so the files after
                            // it wait until the next tick.
                            if (ProcessFile(file))
                            {
                                string fileName = Path.GetFileName(file);
                                // The Ticks prefix keeps names in PROCESSED distinct when the same
                                // file name is imported more than once. For example, a second
                                // order.xml is stored as a new <ticks>_order.xml instead of
                                // clashing with the first.
                                string destFile = Path.Combine(
                                    folderProcessedPath,
                                    $"{DateTime.Now.Ticks}_{fileName}"
                                );
                                // A failed move is only logged. The file stays in TOPROCESS, and
                                // the next tick passes it to ProcessFile again.
                                try
                                {
                                    File.Move(file, destFile);
                                }
                                catch (Exception ex)
                                {
                                    LoggingHelper<IXNONIXProcessSapIn>.LogError(ex.Message);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches enumeration errors and anything ProcessFile throws, such as malformed
                // XML or SQL errors, and logs only the message. Execution then continues to the
                // finally block.
                LoggingHelper<IXNONIXProcessSapIn>.LogError($"Error processing folder: {ex.Message}");
            }
            finally
            {
                EndTick();
            }
        }

        /// <summary>
        /// Reads the whole file into memory and deserializes it with a new XmlSerializer built for
        /// this call, then writes one ORDERS row per E1ADRM1 entry. Returns true only after the
        /// transaction commits and false when deserialization yields null. Any other failure leaves
        /// the method as an exception.
        /// </summary>
        private bool ProcessFile(string file)
        {
            LoggingHelper<IXNONIXProcessSapIn>.LogInformation($"Processing File: {file}");
            // The connection string is read for each file. When the parameter is absent the string
            // is empty, and connection.Open throws, which ends the method with an exception before
            // any insert.
            var connectionString = Parameters?["ConnectionString"] ?? string.Empty;

            var fileContent = File.ReadAllText(file);
            // Deserialize throws InvalidOperationException when the XML is malformed or its root
            // element does not match the mapping for ZDELTRANSHAZ, so those cases never reach the
            // null check below.
            XmlSerializer serializer = new XmlSerializer(typeof(ZDELTRANSHAZ));
            using (StringReader reader = new StringReader(fileContent))
            {
                var z = (ZDELTRANSHAZ)serializer.Deserialize(reader)!;

                // The null-forgiving operator on the cast does not change the value, so this check
                // still catches a null result from Deserialize.
                if (z == null)
                {
                    LoggingHelper<IXNONIXProcessSapIn>.LogError("IDOC is null");
                    return false;
                }

                // One connection covers all rows of the file. They are written in one transaction,
                // so a failure partway leaves none of the file's rows inserted.
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    using SqlTransaction transaction = connection.BeginTransaction();

                    // The query text is shared, but each row gets its own SqlCommand bound to both
                    // the connection and the transaction. SqlClient requires that binding for
                    // commands run on a connection with an open local transaction.
                    string insertDataQuery =
                        @"
                        INSERT INTO [dbo].[ORDERS] (
                            RECIDNO, RECIDTYPE, ORDERNO, ORDERID, BADGEID, PLANT, SHIPCOND, 
                            VEHICLEI, CARNO, CARRIER, CARARV, MATCODE, MATDESC, 
                            CUSTNAME, CUSTCITY, COUNTRY, CUSTPO, LOADAMT, MAXWGT, 
                            LOADFLAG, COMMENTS, CUSTNO, ACTIVE
                        ) VALUES (
                            @RECIDNO, @RECIDTYPE, @ORDERNO, @ORDERID, @BADGEID, @PLANT, @SHIPCOND, 
                            @VEHICLEI, @CARNO, @CARRIER, @CARARV, @MATCODE, @MATDESC, 
                            @CUSTNAME, @CUSTCITY, @COUNTRY, @CUSTPO, @LOADAMT, @MAXWGT, 
                            @LOADFLAG, @COMMENTS, @CUSTNO, @ACTIVE
                        )";

                    // One row is written per E1ADRM1 entry. A document with three entries yields
                    // three rows that share ORDERNO and ORDERID but each carry their own name,
                    // city, country, postal code and customer number. With no entries nothing is
                    // inserted, the empty transaction commits, and the file still counts as
                    // processed.
                    foreach (var partner in z.IDOC.E1EDL20.E1ADRM1)
                    {
                        using (SqlCommand command = new SqlCommand(insertDataQuery, connection, transaction))
                        {
                            // RECIDNO, BADGEID, MAXWGT, LOADFLAG, COMMENTS and the empty-string
                            // columns get the same fixed values on every row. Only ORDERNO,
                            // ORDERID and the partner fields change from row to row.
                            command.Parameters.AddWithValue("@RECIDNO", "0");
                            command.Parameters.AddWithValue("@RECIDTYPE", string.Empty);
                            command.Parameters.AddWithValue("@ORDERNO", z?.IDOC.E1EDL20.VBELN);
                            // ORDERID falls back to an empty string when the E1EDL24 segment or
                            // its POSNR value is null.
                            command.Parameters.AddWithValue(
                                "@ORDERID",
                                z?.IDOC.E1EDL20.E1EDL24?.POSNR ?? string.Empty
                            );
                            command.Parameters.AddWithValue("@BADGEID", "0");
                            command.Parameters.AddWithValue("@PLANT", string.Empty);
                            command.Parameters.AddWithValue("@SHIPCOND", string.Empty);
                            command.Parameters.AddWithValue("@VEHICLEI", string.Empty);
                            command.Parameters.AddWithValue("@CARNO", string.Empty);
                            command.Parameters.AddWithValue("@CARRIER", string.Empty);
                            command.Parameters.AddWithValue("@CARARV", string.Empty);
                            command.Parameters.AddWithValue("@MATCODE", string.Empty);
                            command.Parameters.AddWithValue("@MATDESC", string.Empty);
                            // A partner element absent from the XML deserializes to null and is
                            // replaced by a placeholder. For example, an entry without CITY1 is
                            // stored with CUSTCITY set to NO CITY.
                            command.Parameters.AddWithValue("@CUSTNAME", partner.NAME1 ?? "NO NAME");
                            command.Parameters.AddWithValue("@CUSTCITY", partner.CITY1 ?? "NO CITY");
                            command.Parameters.AddWithValue(
                                "@COUNTRY",
                                partner.COUNTRY1 ?? "NO COUNTRY"
                            );
                            command.Parameters.AddWithValue(
                                "@CUSTPO",
                                partner.POSTLCOD1 ?? "NO POSTAL"
                            );
                            command.Parameters.AddWithValue("@LOADAMT", string.Empty);
                            command.Parameters.AddWithValue("@MAXWGT", "999999");
                            command.Parameters.AddWithValue("@LOADFLAG", "L");
                            command.Parameters.AddWithValue("@COMMENTS", "000000");
                            command.Parameters.AddWithValue("@CUSTNO", partner.PARTNERID ?? "NO ID");
                            command.Parameters.AddWithValue("@ACTIVE", string.Empty);
                            command.ExecuteNonQuery();
                        }
                    }
                    // If any ExecuteNonQuery throws, Commit is skipped and the using declaration
                    // disposes the uncommitted transaction, which rolls it back.
                    transaction.Commit();
                }
            }

            // Reaching this line means the commit succeeded, and Tick takes true as the signal to
            // move the file into PROCESSED.
            return true;
        }
    }

    /// <summary>
    /// Each string property receives the text of the child element named in its XmlElement
    /// attribute. XmlRoot only applies when this type is itself the document root; when it is used
    /// as a property of another class, that property's own XmlElement name is the one matched.
    /// </summary>
    [XmlRoot(ElementName = "EDI_DC40")]
    public class EDIDC40
    {
        [XmlElement(ElementName = "MANDT")]
        public string MANDT { get; set; }

        [XmlElement(ElementName = "DOCNUM")]
        public string DOCNUM { get; set; }

        [XmlElement(ElementName = "DOCREL")]
        public string DOCREL { get; set; }

        [XmlElement(ElementName = "STATUS")]
        public string STATUS { get; set; }

        [XmlElement(ElementName = "DIRECT")]
        public string DIRECT { get; set; }

        [XmlElement(ElementName = "OUTMOD")]
        public string OUTMOD { get; set; }

        [XmlElement(ElementName = "IDOCTYP")]
        public string IDOCTYP { get; set; }

        [XmlElement(ElementName = "CIMTYP")]
        public string CIMTYP { get; set; }

        [XmlElement(ElementName = "MESTYP")]
        public string MESTYP { get; set; }

        [XmlElement(ElementName = "MESFCT")]
        public string MESFCT { get; set; }

        [XmlElement(ElementName = "SNDPOR")]
        public string SNDPOR { get; set; }

        [XmlElement(ElementName = "SNDPRT")]
        public string SNDPRT { get; set; }

        [XmlElement(ElementName = "SNDPRN")]
        public string SNDPRN { get; set; }

        [XmlElement(ElementName = "RCVPOR")]
        public string RCVPOR { get; set; }

        [XmlElement(ElementName = "RCVPRT")]
        public string RCVPRT { get; set; }

        [XmlElement(ElementName = "RCVPRN")]
        public string RCVPRN { get; set; }

        [XmlElement(ElementName = "CREDAT")]
        public string CREDAT { get; set; }

        [XmlElement(ElementName = "CRETIM")]
        public string CRETIM { get; set; }

        [XmlElement(ElementName = "SERIAL")]
        public string SERIAL { get; set; }

        /// <summary>
        /// SEGMENT is read from an attribute on the element itself, not from a child element. Every
        /// mapping class in this file carries the same SEGMENT property.
        /// </summary>
        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }

        /// <summary>
        /// XmlText collects character data written directly inside the element, outside its child
        /// elements.
        /// </summary>
        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// TDDAT, LDDAT and LFDAT stay raw strings, so no date parsing or format check happens during
    /// deserialization.
    /// </summary>
    [XmlRoot(ElementName = "Z1EDLHDRDATES")]
    public class Z1EDLHDRDATES
    {
        [XmlElement(ElementName = "TDDAT")]
        public string TDDAT { get; set; }

        [XmlElement(ElementName = "LDDAT")]
        public string LDDAT { get; set; }

        [XmlElement(ElementName = "LFDAT")]
        public string LFDAT { get; set; }

        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }

        [XmlText]
        public string Text { get; set; }
    }

    [XmlRoot(ElementName = "Z1EDLHDRTIME")]
    public class Z1EDLHDRTIME
    {
        [XmlElement(ElementName = "TIMEFROM")]
        public string TIMEFROM { get; set; }

        [XmlElement(ElementName = "TIMETO")]
        public string TIMETO { get; set; }

        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }

        [XmlText]
        public string Text { get; set; }
    }

    [XmlRoot(ElementName = "Z1EDLHDRDATES2")]
    public class Z1EDLHDRDATES2
    {
        [XmlElement(ElementName = "DRREG")]
        public string DRREG { get; set; }

        [XmlElement(ElementName = "URREG")]
        public string URREG { get; set; }

        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }

        [XmlText]
        public string Text { get; set; }
    }

    [XmlRoot(ElementName = "Z1ADR1")]
    public class Z1ADR1
    {
        [XmlElement(ElementName = "ZNAME1")]
        public string ZNAME1 { get; set; }

        [XmlElement(ElementName = "ZSTCEG")]
        public string ZSTCEG { get; set; }

        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }

        [XmlText]
        public string Text { get; set; }
    }

    [XmlRoot(ElementName = "Z1EDL20")]
    public class Z1EDL20
    {
        [XmlElement(ElementName = "ZEXNAME")]
        public string ZEXNAME { get; set; }

        [XmlElement(ElementName = "FIRSTNAME")]
        public string FIRSTNAME { get; set; }

        [XmlElement(ElementName = "LASTNAME")]
        public string LASTNAME { get; set; }

        [XmlElement(ElementName = "EMAIL")]
        public string EMAIL { get; set; }

        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }

        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// XmlSerializer skips child elements that have no matching property, so a class only needs
    /// properties for the fields it maps.
    /// </summary>
    [XmlRoot(ElementName = "Z1ONTV")]
    public class Z1ONTV
    {
        [XmlElement(ElementName = "ZPSTLZ")]
        public string ZPSTLZ { get; set; }

        [XmlElement(ElementName = "ZORT01")]
        public string ZORT01 { get; set; }

        [XmlElement(ElementName = "ZLAND")]
        public string ZLAND { get; set; }

        [XmlElement(ElementName = "ZSTRAS")]
        public string ZSTRAS { get; set; }

        [XmlElement(ElementName = "ZREGIO")]
        public string ZREGIO { get; set; }

        [XmlElement(ElementName = "ZNAME1")]
        public string ZNAME1 { get; set; }

        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }

        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// This class has no element or text mappings, so only the SEGMENT attribute is kept and any
    /// content inside the element is dropped.
    /// </summary>
    [XmlRoot(ElementName = "Z1SLOT")]
    public class Z1SLOT
    {
        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }
    }

    /// <summary>
    /// KBETR and WAERS stay strings, so their values are kept exactly as written, with no numeric
    /// conversion.
    /// </summary>
    [XmlRoot(ElementName = "Z1SELFB")]
    public class Z1SELFB
    {
        [XmlElement(ElementName = "KBETR")]
        public string KBETR { get; set; }

        [XmlElement(ElementName = "WAERS")]
        public string WAERS { get; set; }

        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }

        [XmlText]
        public string Text { get; set; }
    }

    [XmlRoot(ElementName = "E1EDL22")]
    public class E1EDL22
    {
        /// <summary>
        /// Element names that contain underscores map to property names without them through
        /// ElementName. Renaming a property leaves deserialization unchanged, but changing
        /// ElementName stops the match.
        /// </summary>
        [XmlElement(ElementName = "VSTEL_BEZ")]
        public string VSTELBEZ { get; set; }

        [XmlElement(ElementName = "VKORG_BEZ")]
        public string VKORGBEZ { get; set; }

        [XmlElement(ElementName = "INCO1_BEZ")]
        public string INCO1BEZ { get; set; }

        [XmlElement(ElementName = "ROUTE_BEZ")]
        public string ROUTEBEZ { get; set; }

        [XmlElement(ElementName = "VSBED_BEZ")]
        public string VSBEDBEZ { get; set; }

        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }

        [XmlText]
        public string Text { get; set; }
    }

    [XmlRoot(ElementName = "E1EDL23")]
    public class E1EDL23
    {
        [XmlElement(ElementName = "LFART_BEZ")]
        public string LFARTBEZ { get; set; }

        [XmlElement(ElementName = "LPRIO_BEZ")]
        public string LPRIOBEZ { get; set; }

        [XmlElement(ElementName = "KDGRP_BEZ")]
        public string KDGRPBEZ { get; set; }

        [XmlElement(ElementName = "TRAGR_BEZ")]
        public string TRAGRBEZ { get; set; }

        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }

        [XmlText]
        public string Text { get; set; }
    }

    [XmlRoot(ElementName = "E1EDL21")]
    public class E1EDL21
    {
        [XmlElement(ElementName = "LFART")]
        public string LFART { get; set; }

        [XmlElement(ElementName = "EXPKZ")]
        public string EXPKZ { get; set; }

        [XmlElement(ElementName = "LPRIO")]
        public string LPRIO { get; set; }

        [XmlElement(ElementName = "KDGRP")]
        public string KDGRP { get; set; }

        [XmlElement(ElementName = "TRAGR")]
        public string TRAGR { get; set; }

        /// <summary>
        /// E1EDL23 nests inside E1EDL21, so its fields are reached through this property, which
        /// stays null when that child element is absent.
        /// </summary>
        [XmlElement(ElementName = "E1EDL23")]
        public E1EDL23 E1EDL23 { get; set; }

        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }

        [XmlText]
        public string Text { get; set; }
    }

    [XmlRoot(ElementName = "E1EDL18")]
    public class E1EDL18
    {
        [XmlElement(ElementName = "QUALF")]
        public string QUALF { get; set; }

        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }

        [XmlText]
        public string Text { get; set; }
    }

    [XmlRoot(ElementName = "Z1ADDRESS")]
    public class Z1ADDRESS
    {
        [XmlElement(ElementName = "LANDX")]
        public string LANDX { get; set; }

        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }

        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// ProcessFile iterates over entries of this type. Only NAME1, CITY1, COUNTRY1, POSTL_COD1 and
    /// PARTNER_ID feed the ORDERS row; the other fields are deserialized but not written anywhere
    /// in this file.
    /// </summary>
    [XmlRoot(ElementName = "E1ADRM1")]
    public class E1ADRM1
    {
        [XmlElement(ElementName = "PARTNER_Q")]
        public string PARTNERQ { get; set; }

        [XmlElement(ElementName = "PARTNER_ID")]
        public string PARTNERID { get; set; }

        [XmlElement(ElementName = "LANGUAGE")]
        public string LANGUAGE { get; set; }

        [XmlElement(ElementName = "FORMOFADDR")]
        public string FORMOFADDR { get; set; }

        [XmlElement(ElementName = "NAME1")]
        public string NAME1 { get; set; }

        [XmlElement(ElementName = "NAME4")]
        public string NAME4 { get; set; }

        [XmlElement(ElementName = "STREET1")]
        public string STREET1 { get; set; }

        [XmlElement(ElementName = "POSTL_COD1")]
        public string POSTLCOD1 { get; set; }

        [XmlElement(ElementName = "CITY1")]
        public string CITY1 { get; set; }

        [XmlElement(ElementName = "TELEPHONE1")]
        public string TELEPHONE1 { get; set; }

        [XmlElement(ElementName = "TELEFAX")]
        public string TELEFAX { get; set; }

        [XmlElement(ElementName = "COUNTRY1")]
        public string COUNTRY1 { get; set; }

        [XmlElement(ElementName = "REGION")]
        public string REGION { get; set; }

        [XmlElement(ElementName = "Z1ADDRESS")]
        public Z1ADDRESS Z1ADDRESS { get; set; }

        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }

        [XmlText]
        public string Text { get; set; }

        [XmlElement(ElementName = "E_MAIL")]
        public string EMAIL { get; set; }

        [XmlElement(ElementName = "NAME2")]
        public string NAME2 { get; set; }
    }

    /// <summary>
    /// Start and end dates, times and time zones are kept as separate raw strings, with no
    /// conversion or combination during deserialization.
    /// </summary>
    [XmlRoot(ElementName = "E1EDT13")]
    public class E1EDT13
    {
        [XmlElement(ElementName = "QUALF")]
        public string QUALF { get; set; }

        [XmlElement(ElementName = "NTANF")]
        public string NTANF { get; set; }

        [XmlElement(ElementName = "NTANZ")]
        public string NTANZ { get; set; }

        [XmlElement(ElementName = "NTEND")]
        public string NTEND { get; set; }

        [XmlElement(ElementName = "NTENZ")]
        public string NTENZ { get; set; }

        [XmlElement(ElementName = "TZONE_BEG")]
        public string TZONEBEG { get; set; }

        [XmlElement(ElementName = "ISDD")]
        public string ISDD { get; set; }

        [XmlElement(ElementName = "ISDZ")]
        public string ISDZ { get; set; }

        [XmlElement(ElementName = "IEDD")]
        public string IEDD { get; set; }

        [XmlElement(ElementName = "IEDZ")]
        public string IEDZ { get; set; }

        [XmlElement(ElementName = "TZONE_END")]
        public string TZONEEND { get; set; }

        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }

        [XmlText]
        public string Text { get; set; }
    }

    [XmlRoot(ElementName = "E1TXTP8")]
    public class E1TXTP8
    {
        [XmlElement(ElementName = "TDFORMAT")]
        public string TDFORMAT { get; set; }

        [XmlElement(ElementName = "TDLINE")]
        public string TDLINE { get; set; }

        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }

        [XmlText]
        public string Text { get; set; }
    }

    [XmlRoot(ElementName = "E1TXTH8")]
    public class E1TXTH8
    {
        [XmlElement(ElementName = "TDOBJECT")]
        public string TDOBJECT { get; set; }

        [XmlElement(ElementName = "TDOBNAME")]
        public string TDOBNAME { get; set; }

        [XmlElement(ElementName = "TDID")]
        public string TDID { get; set; }

        [XmlElement(ElementName = "TDSPRAS")]
        public string TDSPRAS { get; set; }

        [XmlElement(ElementName = "LANGUA_ISO")]
        public string LANGUAISO { get; set; }

        /// <summary>
        /// Because XmlElement is on a List, repeated E1TXTP8 children directly under this element
        /// are gathered into the list in document order, with no wrapping element expected.
        /// </summary>
        [XmlElement(ElementName = "E1TXTP8")]
        public List<E1TXTP8> E1TXTP8 { get; set; }

        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }

        [XmlText]
        public string Text { get; set; }
    }

    [XmlRoot(ElementName = "E1EDL34")]
    public class E1EDL34
    {
        [XmlElement(ElementName = "EXPVZ_BEZ")]
        public string EXPVZBEZ { get; set; }

        [XmlElement(ElementName = "IEVER_BEZ")]
        public string IEVERBEZ { get; set; }

        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }

        [XmlText]
        public string Text { get; set; }
    }

    [XmlRoot(ElementName = "E1EDL33")]
    public class E1EDL33
    {
        [XmlElement(ElementName = "ALAND")]
        public string ALAND { get; set; }

        [XmlElement(ElementName = "EXPVZ")]
        public string EXPVZ { get; set; }

        [XmlElement(ElementName = "GRWCU")]
        public string GRWCU { get; set; }

        [XmlElement(ElementName = "IEVER")]
        public string IEVER { get; set; }

        /// <summary>
        /// E1EDL34 nests one level under E1EDL33, the same parent-and-child layout that E1EDL21
        /// uses for E1EDL23.
        /// </summary>
        [XmlElement(ElementName = "E1EDL34")]
        public E1EDL34 E1EDL34 { get; set; }

        [XmlAttribute(AttributeName = "SEGMENT")]
        public string SEGMENT { get; set; }

        [XmlText]
        public string Text { get; set; }
    }
}
