/*
 * Fills a contract header object from one ADO.NET DataRow whose column names match its property
 * names exactly. A caller constructs the entity and then calls PopulateFromDataRow once per row,
 * for example for each row of a query result. Database nulls become defaults rather than
 * exceptions: 0 for numbers, an empty string for text, DateTime.MinValue for dates and false for
 * flags. Every one of the twenty-two columns must be present in the row's table, or the lookup
 * throws.
 */
using System;
using System.Data;

namespace BRIBERIX.Core.Models.Finance;

    public class MELTERENContractEntity
    {
        public int LF10H_ID { get; set; }
        public string LF10H_DESC { get; set; }
        public DateTime LF10H_SDTE { get; set; }
        public DateTime LF10H_EDTE { get; set; }
        public bool LF10H_CASH { get; set; }
        public bool LF10H_INBOUND { get; set; }
        public string LF10H_NOTE { get; set; }
        public int LF10H_CUST { get; set; }
        public string LF10H_WSTC { get; set; }
        public string LF10H_ORIG { get; set; }
        public string LF10H_SWA { get; set; }
        public string LF10H_LMISC { get; set; }
        public decimal LF10H_LRATE { get; set; }
        public int LF10H_SREP { get; set; }
        public string LF10H_CCTG { get; set; }
        public bool LF10H_SW { get; set; }
        public bool LF10H_SWPERM { get; set; }
        public DateTime LF10H_AEFD { get; set; }
        public DateTime LF10H_AEXD { get; set; }
        public int LF10H_PREP { get; set; }
        public string LF10H_PONUMB { get; set; }
        public string LF10H_POPNOTE { get; set; }

        /// <summary>
        /// Rejects a null row at the start. Each property is then assigned in a separate statement
        /// in column order, so a missing or unconvertible column stops the method with the earlier
        /// properties already changed.
        /// </summary>
        public void PopulateFromDataRow(DataRow row)
        {
            if (row == null)
                throw new ArgumentNullException(nameof(row));

            // Integer columns map DBNull to 0. A value that Convert.ToInt32 cannot turn into an
            // int, such as a non-numeric string or one out of Int32 range, throws instead.
            LF10H_ID = row["LF10H_ID"] == DBNull.Value ? 0 : Convert.ToInt32(row["LF10H_ID"]);
            LF10H_DESC = row["LF10H_DESC"] == DBNull.Value ? string.Empty : Convert.ToString(row["LF10H_DESC"]);
            // DateTime.MinValue stands in for a null start or end date. Any date-range comparison
            // made with these values treats a missing start as earlier than every real date.
            LF10H_SDTE = row["LF10H_SDTE"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(row["LF10H_SDTE"]);
            LF10H_EDTE = row["LF10H_EDTE"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(row["LF10H_EDTE"]);
            // The && pattern skips conversion on DBNull, so these flags read false when the column
            // is null. A stored true or a numeric 1 reads true.
            LF10H_CASH = row["LF10H_CASH"] != DBNull.Value && Convert.ToBoolean(row["LF10H_CASH"]);
            LF10H_INBOUND = row["LF10H_INBOUND"] != DBNull.Value && Convert.ToBoolean(row["LF10H_INBOUND"]);
            LF10H_NOTE = row["LF10H_NOTE"] == DBNull.Value ? string.Empty : Convert.ToString(row["LF10H_NOTE"]);
            LF10H_CUST = row["LF10H_CUST"] == DBNull.Value ? 0 : Convert.ToInt32(row["LF10H_CUST"]);
            LF10H_WSTC = row["LF10H_WSTC"] == DBNull.Value ? string.Empty : Convert.ToString(row["LF10H_WSTC"]);
            LF10H_ORIG = row["LF10H_ORIG"] == DBNull.Value ? string.Empty : Convert.ToString(row["LF10H_ORIG"]);
            LF10H_SWA = row["LF10H_SWA"] == DBNull.Value ? string.Empty : Convert.ToString(row["LF10H_SWA"]);
            LF10H_LMISC = row["LF10H_LMISC"] == DBNull.Value ? string.Empty : Convert.ToString(row["LF10H_LMISC"]);
            // Unlike the detail entity, this decimal is not nullable, so a null column and a
            // stored 0 both end up as 0.
            LF10H_LRATE = row["LF10H_LRATE"] == DBNull.Value ? 0 : Convert.ToDecimal(row["LF10H_LRATE"]);
            LF10H_SREP = row["LF10H_SREP"] == DBNull.Value ? 0 : Convert.ToInt32(row["LF10H_SREP"]);
            LF10H_CCTG = row["LF10H_CCTG"] == DBNull.Value ? string.Empty : Convert.ToString(row["LF10H_CCTG"]);
            LF10H_SW = row["LF10H_SW"] != DBNull.Value && Convert.ToBoolean(row["LF10H_SW"]);
            LF10H_SWPERM = row["LF10H_SWPERM"] != DBNull.Value && Convert.ToBoolean(row["LF10H_SWPERM"]);
            // These two dates follow the same rule: DBNull becomes DateTime.MinValue.
            LF10H_AEFD = row["LF10H_AEFD"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(row["LF10H_AEFD"]);
            LF10H_AEXD = row["LF10H_AEXD"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(row["LF10H_AEXD"]);
            LF10H_PREP = row["LF10H_PREP"] == DBNull.Value ? 0 : Convert.ToInt32(row["LF10H_PREP"]);
            LF10H_PONUMB = row["LF10H_PONUMB"] == DBNull.Value ? string.Empty : Convert.ToString(row["LF10H_PONUMB"]);
            LF10H_POPNOTE = row["LF10H_POPNOTE"] == DBNull.Value ? string.Empty : Convert.ToString(row["LF10H_POPNOTE"]);
        }
    }
