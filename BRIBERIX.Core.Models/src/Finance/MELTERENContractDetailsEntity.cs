/*
 * Copies one ADO.NET DataRow onto a flat set of properties describing a contract detail line,
 * reading each column under the same name as its property. Callers create the object and then call
 * PopulateFromDataRow. Each of the twenty named columns must exist in the row. A database null
 * becomes 0, an empty string, DateTime.MinValue or false, never a C# null.
 */
using System;
using System.Data;

namespace BRIBERIX.Core.Models.Finance;

public class MELTERENContractDetailsEntity
{
    public int LF10D_ID { get; set; }
    public int LF10D_LINK { get; set; }
    public string LF10D_MATL { get; set; }
    public decimal? LF10D_RATE { get; set; }
    public string LF10D_BUOM { get; set; }
    public string LF10D_TUOM { get; set; }
    public decimal? LF10D_BQTY { get; set; }
    public decimal? LF10D_TQTY { get; set; }
    public decimal? LF10D_BAMT { get; set; }
    public decimal? LF10D_MIN { get; set; }
    public decimal? LF10D_MAX { get; set; }
    public string LF10D_FMLA { get; set; }
    public DateTime LF10D_EFFD { get; set; }
    public string LF10D_PRICETYPE { get; set; }
    public decimal? LF10D_ORDQTY { get; set; }
    public decimal? LF10D_MAXQ { get; set; }
    public decimal? LF10D_QTY { get; set; }
    public DateTime LF10D_EDTE { get; set; }
    public bool LF10D_LEED { get; set; }
    public string lm04_desc { get; set; }

    /// <summary>
    /// Columns are read by name in declaration order. If a column is missing, the DataRow indexer
    /// throws partway through, and the properties assigned before that point keep their new values.
    /// </summary>
    public void PopulateFromDataRow(DataRow row)
    {
        if (row == null)
            throw new ArgumentNullException(nameof(row));

        LF10D_ID = row["LF10D_ID"] == DBNull.Value ? 0 : Convert.ToInt32(row["LF10D_ID"]);
        LF10D_LINK = row["LF10D_LINK"] == DBNull.Value ? 0 : Convert.ToInt32(row["LF10D_LINK"]);
        LF10D_MATL = row["LF10D_MATL"] == DBNull.Value ? string.Empty : Convert.ToString(row["LF10D_MATL"]);
        // The decimal? properties get 0, not null, when the column holds DBNull. After this method
        // none of them is null, and a stored zero looks the same as a missing value.
        LF10D_RATE = row["LF10D_RATE"] == DBNull.Value ? 0 : Convert.ToDecimal(row["LF10D_RATE"]);
        LF10D_BUOM = row["LF10D_BUOM"] == DBNull.Value ? string.Empty : Convert.ToString(row["LF10D_BUOM"]);
        LF10D_TUOM = row["LF10D_TUOM"] == DBNull.Value ? string.Empty : Convert.ToString(row["LF10D_TUOM"]);
        LF10D_BQTY = row["LF10D_BQTY"] == DBNull.Value ? 0 : Convert.ToDecimal(row["LF10D_BQTY"]);
        LF10D_TQTY = row["LF10D_TQTY"] == DBNull.Value ? 0 : Convert.ToDecimal(row["LF10D_TQTY"]);
        LF10D_BAMT = row["LF10D_BAMT"] == DBNull.Value ? 0 : Convert.ToDecimal(row["LF10D_BAMT"]);
        LF10D_MIN = row["LF10D_MIN"] == DBNull.Value ? 0 : Convert.ToDecimal(row["LF10D_MIN"]);
        LF10D_MAX = row["LF10D_MAX"] == DBNull.Value ? 0 : Convert.ToDecimal(row["LF10D_MAX"]);
        LF10D_FMLA = row["LF10D_FMLA"] == DBNull.Value ? string.Empty : Convert.ToString(row["LF10D_FMLA"]);
        // A DBNull date becomes DateTime.MinValue, so that value marks a missing effective date
        // here and for LF10D_EDTE below.
        LF10D_EFFD = row["LF10D_EFFD"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(row["LF10D_EFFD"]);
        LF10D_PRICETYPE = row["LF10D_PRICETYPE"] == DBNull.Value ? string.Empty : Convert.ToString(row["LF10D_PRICETYPE"]);
        LF10D_ORDQTY = row["LF10D_ORDQTY"] == DBNull.Value ? 0 : Convert.ToDecimal(row["LF10D_ORDQTY"]);
        LF10D_MAXQ = row["LF10D_MAXQ"] == DBNull.Value ? 0 : Convert.ToDecimal(row["LF10D_MAXQ"]);
        LF10D_QTY = row["LF10D_QTY"] == DBNull.Value ? 0 : Convert.ToDecimal(row["LF10D_QTY"]);
        LF10D_EDTE = row["LF10D_EDTE"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(row["LF10D_EDTE"]);
        // The && short-circuits, so Convert.ToBoolean is never called on DBNull and the flag falls
        // back to false. A stored bool true, or a numeric 1, gives true.
        LF10D_LEED = row["LF10D_LEED"] != DBNull.Value && Convert.ToBoolean(row["LF10D_LEED"]);
        lm04_desc = row["lm04_desc"] == DBNull.Value ? string.Empty : Convert.ToString(row["lm04_desc"]);
    }
}
