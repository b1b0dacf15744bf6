/*
 * Maps one database row onto a flat customer record and writes that record out as CSV text.
 * PopulateFromDataRow reads each named column in turn and replaces DBNull with a default for the
 * property's type: 0, an empty string, DateTime.MinValue or false. GetColumns and ConvertToCsvLine
 * then reflect over the public properties of the runtime type to build a header line and a data
 * line. A caller writes GetColumns once and ConvertToCsvLine once per record. The CSV methods read
 * only the current property values, so an instance that was never populated exports defaults, and
 * its string fields come out as "".
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace BRIBERIX.Core.Models.Finance;

    /// <summary>
    /// Customer record loaded from a database row and exported as CSV by reflecting over its own
    /// public properties.
    /// </summary>
    public class MELTERENCustomerEntity
    {
        /// <summary>
        /// A null CM03_CUST column and a stored 0 both end up as 0 here, so the record cannot tell
        /// a missing key from a zero key.
        /// </summary>
        public int CM03_CUST { get; set; }
        public string CM03_NAME { get; set; }
        public string CM03_CUSTTYPE { get; set; }
        public string CM03_ADD1 { get; set; }
        public string CM03_ADD2 { get; set; }
        public string CM03_ADD3 { get; set; }
        public string CM03_CITY { get; set; }
        public string CM03_STAT { get; set; }
        public string CM03_PZIP { get; set; }
        public string CM03_PHON { get; set; }
        public string CM03_FAX { get; set; }
        public int CM03_CONT { get; set; }
        public int CM03_SREP { get; set; }
        public string CM03_AGRE { get; set; }
        /// <summary>
        /// DateTime is not nullable, so a null column is held as DateTime.MinValue rather than as
        /// an absent value.
        /// </summary>
        public System.DateTime CM03_ADTE { get; set; }
        public System.DateTime CM03_XDTE { get; set; }
        public string CM03_ALPH { get; set; }
        /// <summary>
        /// A null column becomes false, so false covers both a stored false and a missing value.
        /// </summary>
        public bool CM03_ICHG { get; set; }
        public System.DateTime CM03_CDTE { get; set; }
        /// <summary>
        /// A null column becomes 0m, the same as a stored zero.
        /// </summary>
        public decimal CM03_CRED { get; set; }
        public decimal CM03_WARN { get; set; }
        public string CM03_CARR { get; set; }
        public string CM03_TXJU { get; set; }
        public string CM03_SUSREA { get; set; }
        public System.DateTime CM03_SUSDATE { get; set; }
        public string CM03_CCARDTYPE { get; set; }
        public string CM03_CCARDNUM { get; set; }
        public string CM03_CCARDEXP { get; set; }
        public int CM03_CURR { get; set; }
        public string CM03_FLD1 { get; set; }
        public string CM03_FLD2 { get; set; }
        public string CM03_FLD3 { get; set; }
        public string CM03_FLD4 { get; set; }
        public string CM03_FLD5 { get; set; }
        public string CM03_FLD6 { get; set; }
        public string CM03_FLD7 { get; set; }
        public string CM03_FLD8 { get; set; }
        public string CM03_FLD10 { get; set; }
        public string CM03_OLDCUST { get; set; }
        public string CM03_ADD4 { get; set; }
        public string CM03_FLD9 { get; set; }
        public int CM03_PCLASS { get; set; }
        public string CM03_PONUM { get; set; }
        public bool CM03_CONTRACTSIGNED { get; set; }
        public System.DateTime CM03_INVNOTEEXPIRES { get; set; }
        public int CM03_BILLTO { get; set; }
        public string CM03_EMAIL { get; set; }
        public bool CM03_COD { get; set; }
        public int CM03_BROKE { get; set; }
        public string CM03_STOREDID { get; set; }
        public bool CM03_SURCHARGEEXEMPTION { get; set; }
        public string CM03_LOST { get; set; }
        public string CM03_EREA { get; set; }
        public string CM03_INVNOTE { get; set; }
        public System.DateTime CM03_REINSDATE { get; set; }
        public string CM03_INVACTION { get; set; }
        public string CM03_SCALENOTE { get; set; }
        public bool CM03_ODUL { get; set; }
        public int CM03_DEFPC { get; set; }
        public bool CM03_NATIONAL { get; set; }
        public int CM03_INITIALTERM { get; set; }
        public int CM03_RENEWTERM { get; set; }
        public bool CM03_CASHACCT { get; set; }
        public string CM03_COLLAGNT { get; set; }
        public bool CM03_GLOB { get; set; }
        public bool CM03_ADDVERI { get; set; }
        public bool CM03_GENCASHACCT { get; set; }

        /// <summary>
        /// Requires every listed column in the row's table. Once it runs, no string property is
        /// null, so a CSV export writes "" for those fields, never a bare gap.
        /// </summary>
        public void PopulateFromDataRow(DataRow row)
        {
            // The check runs before any property is assigned, so a null row changes nothing.
            if (row == null)
                throw new ArgumentNullException(nameof(row));

            // Each row["..."] lookup throws if the row's table has no column of that name.
            // Conversions can also throw, for example an out-of-range number gives
            // OverflowException. Because assignments run top to bottom, such a failure leaves the
            // earlier properties already overwritten and the later ones untouched. Convert.ToInt32
            // on a decimal rounds to the nearest even integer, so 3.5 becomes 4 and 2.5 becomes 2.
            CM03_CUST = row["CM03_CUST"] == DBNull.Value ? 0 : Convert.ToInt32(row["CM03_CUST"]);
            // Convert.ToString on a non-string column value, such as a number or date, formats it
            // with the current culture.
            CM03_NAME = row["CM03_NAME"] == DBNull.Value ? string.Empty : Convert.ToString(row["CM03_NAME"]);
            CM03_CUSTTYPE = row["CM03_CUSTTYPE"] == DBNull.Value ? string.Empty : Convert.ToString(row["CM03_CUSTTYPE"]);
            CM03_ADD1 = row["CM03_ADD1"] == DBNull.Value ? string.Empty : Convert.ToString(row["CM03_ADD1"]);
            CM03_ADD2 = row["CM03_ADD2"] == DBNull.Value ? string.Empty : Convert.ToString(row["CM03_ADD2"]);
            CM03_ADD3 = row["CM03_ADD3"] == DBNull.Value ? string.Empty : Convert.ToString(row["CM03_ADD3"]);
            CM03_CITY = row["CM03_CITY"] == DBNull.Value ? string.Empty : Convert.ToString(row["CM03_CITY"]);
            CM03_STAT = row["CM03_STAT"] == DBNull.Value ? string.Empty : Convert.ToString(row["CM03_STAT"]);
            CM03_PZIP = row["CM03_PZIP"] == DBNull.Value ? string.Empty : Convert.ToString(row["CM03_PZIP"]);
            CM03_PHON = row["CM03_PHON"] == DBNull.Value ? string.Empty : Convert.ToString(row["CM03_PHON"]);
            CM03_FAX = row["CM03_FAX"] == DBNull.Value ? string.Empty : Convert.ToString(row["CM03_FAX"]);
            CM03_CONT = row["CM03_CONT"] == DBNull.Value ? 0 : Convert.ToInt32(row["CM03_CONT"]);
            CM03_SREP = row["CM03_SREP"] == DBNull.Value ? 0 : Convert.ToInt32(row["CM03_SREP"]);
            // String columns follow the same pattern: DBNull gives an empty string, and any other
            // value is converted to text.
            CM03_AGRE = row["CM03_AGRE"] == DBNull.Value ? string.Empty : Convert.ToString(row["CM03_AGRE"]);
            // Null dates become DateTime.MinValue, and that value is what the CSV export writes
            // for them.
            CM03_ADTE = row["CM03_ADTE"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(row["CM03_ADTE"]);
            CM03_XDTE = row["CM03_XDTE"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(row["CM03_XDTE"]);
            CM03_ALPH = row["CM03_ALPH"] == DBNull.Value ? string.Empty : Convert.ToString(row["CM03_ALPH"]);
            // The && short-circuits, so Convert.ToBoolean never sees DBNull. A nonzero number
            // gives true, the strings "True" and "False" are parsed ignoring case, and any other
            // string throws FormatException.
            CM03_ICHG = row["CM03_ICHG"] != DBNull.Value && Convert.ToBoolean(row["CM03_ICHG"]);
            CM03_CDTE = row["CM03_CDTE"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(row["CM03_CDTE"]);
            // The literal 0 in the null branch is converted to decimal, so both branches yield a
            // decimal.
            CM03_CRED = row["CM03_CRED"] == DBNull.Value ? 0 : Convert.ToDecimal(row["CM03_CRED"]);
            CM03_WARN = row["CM03_WARN"] == DBNull.Value ? 0 : Convert.ToDecimal(row["CM03_WARN"]);
            CM03_CARR = row["CM03_CARR"] == DBNull.Value ? string.Empty : Convert.ToString(row["CM03_CARR"]);
            CM03_TXJU = row["CM03_TXJU"] == DBNull.Value ? string.Empty : Convert.ToString(row["CM03_TXJU"]);
            CM03_SUSREA = row["CM03_SUSREA"] == DBNull.Value ? string.Empty : Convert.ToString(row["CM03_SUSREA"]);
            // This follows the same rule as the other dates: a null suspension date is stored as
            // DateTime.MinValue, so MinValue is the only way to tell the field was empty.
            CM03_SUSDATE = row["CM03_SUSDATE"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(row["CM03_SUSDATE"]);
            CM03_CCARDTYPE = row["CM03_CCARDTYPE"] == DBNull.Value ? string.Empty : Convert.ToString(row["CM03_CCARDTYPE"]);
            CM03_CCARDNUM = row["CM03_CCARDNUM"] == DBNull.Value ? string.Empty : Convert.ToString(row["CM03_CCARDNUM"]);
            CM03_CCARDEXP = row["CM03_CCARDEXP"] == DBNull.Value ? string.Empty : Convert.ToString(row["CM03_CCARDEXP"]);
            CM03_CURR = row["CM03_CURR"] == DBNull.Value ? 0 : Convert.ToInt32(row["CM03_CURR"]);
            CM03_FLD1 = row["CM03_FLD1"] == DBNull.Value ? string.Empty : Convert.ToString(row["CM03_FLD1"]);
            CM03_FLD2 = row["CM03_FLD2"] == DBNull.Value ? string.Empty : Convert.ToString(row["CM03_FLD2"]);
            CM03_FLD3 = row["CM03_FLD3"] == DBNull.Value ? string.Empty : Convert.ToString(row["CM03_FLD3"]);
            CM03_FLD4 = row["CM03_FLD4"] == DBNull.Value ? string.Empty : Convert.ToString(row["CM03_FLD4"]);
            CM03_FLD5 = row["CM03_FLD5"] == DBNull.Value ? string.Empty : Convert.ToString(row["CM03_FLD5"]);
            CM03_FLD6 = row["CM03_FLD6"] == DBNull.Value ? string.Empty : Convert.ToString(row["CM03_FLD6"]);
            CM03_FLD7 = row["CM03_FLD7"] == DBNull.Value ? string.Empty : Convert.ToString(row["CM03_FLD7"]);
            CM03_FLD8 = row["CM03_FLD8"] == DBNull.Value ? string.Empty : Convert.ToString(row["CM03_FLD8"]);
            CM03_FLD10 = row["CM03_FLD10"] == DBNull.Value ? string.Empty : Convert.ToString(row["CM03_FLD10"]);
            CM03_OLDCUST = row["CM03_OLDCUST"] == DBNull.Value ? string.Empty : Convert.ToString(row["CM03_OLDCUST"]);
            CM03_ADD4 = row["CM03_ADD4"] == DBNull.Value ? string.Empty : Convert.ToString(row["CM03_ADD4"]);
            CM03_FLD9 = row["CM03_FLD9"] == DBNull.Value ? string.Empty : Convert.ToString(row["CM03_FLD9"]);
            // An int column left null reads as 0 here, and 0 is what the CSV line then shows.
            CM03_PCLASS = row["CM03_PCLASS"] == DBNull.Value ? 0 : Convert.ToInt32(row["CM03_PCLASS"]);
            CM03_PONUM = row["CM03_PONUM"] == DBNull.Value ? string.Empty : Convert.ToString(row["CM03_PONUM"]);
            CM03_CONTRACTSIGNED = row["CM03_CONTRACTSIGNED"] != DBNull.Value && Convert.ToBoolean(row["CM03_CONTRACTSIGNED"]);
            CM03_INVNOTEEXPIRES = row["CM03_INVNOTEEXPIRES"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(row["CM03_INVNOTEEXPIRES"]);
            CM03_BILLTO = row["CM03_BILLTO"] == DBNull.Value ? 0 : Convert.ToInt32(row["CM03_BILLTO"]);
            CM03_EMAIL = row["CM03_EMAIL"] == DBNull.Value ? string.Empty : Convert.ToString(row["CM03_EMAIL"]);
            CM03_COD = row["CM03_COD"] != DBNull.Value && Convert.ToBoolean(row["CM03_COD"]);
            CM03_BROKE = row["CM03_BROKE"] == DBNull.Value ? 0 : Convert.ToInt32(row["CM03_BROKE"]);
            CM03_STOREDID = row["CM03_STOREDID"] == DBNull.Value ? string.Empty : Convert.ToString(row["CM03_STOREDID"]);
            CM03_SURCHARGEEXEMPTION = row["CM03_SURCHARGEEXEMPTION"] != DBNull.Value && Convert.ToBoolean(row["CM03_SURCHARGEEXEMPTION"]);
            CM03_LOST = row["CM03_LOST"] == DBNull.Value ? string.Empty : Convert.ToString(row["CM03_LOST"]);
            CM03_EREA = row["CM03_EREA"] == DBNull.Value ? string.Empty : Convert.ToString(row["CM03_EREA"]);
            CM03_INVNOTE = row["CM03_INVNOTE"] == DBNull.Value ? string.Empty : Convert.ToString(row["CM03_INVNOTE"]);
            CM03_REINSDATE = row["CM03_REINSDATE"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(row["CM03_REINSDATE"]);
            CM03_INVACTION = row["CM03_INVACTION"] == DBNull.Value ? string.Empty : Convert.ToString(row["CM03_INVACTION"]);
            CM03_SCALENOTE = row["CM03_SCALENOTE"] == DBNull.Value ? string.Empty : Convert.ToString(row["CM03_SCALENOTE"]);
            CM03_ODUL = row["CM03_ODUL"] != DBNull.Value && Convert.ToBoolean(row["CM03_ODUL"]);
            CM03_DEFPC = row["CM03_DEFPC"] == DBNull.Value ? 0 : Convert.ToInt32(row["CM03_DEFPC"]);
            CM03_NATIONAL = row["CM03_NATIONAL"] != DBNull.Value && Convert.ToBoolean(row["CM03_NATIONAL"]);
            CM03_INITIALTERM = row["CM03_INITIALTERM"] == DBNull.Value ? 0 : Convert.ToInt32(row["CM03_INITIALTERM"]);
            CM03_RENEWTERM = row["CM03_RENEWTERM"] == DBNull.Value ? 0 : Convert.ToInt32(row["CM03_RENEWTERM"]);
            CM03_CASHACCT = row["CM03_CASHACCT"] != DBNull.Value && Convert.ToBoolean(row["CM03_CASHACCT"]);
            CM03_COLLAGNT = row["CM03_COLLAGNT"] == DBNull.Value ? string.Empty : Convert.ToString(row["CM03_COLLAGNT"]);
            CM03_GLOB = row["CM03_GLOB"] != DBNull.Value && Convert.ToBoolean(row["CM03_GLOB"]);
            CM03_ADDVERI = row["CM03_ADDVERI"] != DBNull.Value && Convert.ToBoolean(row["CM03_ADDVERI"]);
            // This is the last assignment. A row that gets this far has set every property the
            // class declares.
            CM03_GENCASHACCT = row["CM03_GENCASHACCT"] != DBNull.Value && Convert.ToBoolean(row["CM03_GENCASHACCT"]);
        }

        /// <summary>
        /// Builds the header row. Its column order matches ConvertToCsvLine because both read
        /// GetType().GetProperties() in the same way.
        /// </summary>
        public string GetColumns()
        {
            // Names are joined with a comma and are not quoted, while the values are quoted. Both
            // produce the same number of fields.
            var columns = string.Join(",", GetPropertyNames());
            // No trailing line break is added, so the caller separates this header from the data
            // lines.
            return columns;
        }

        /// <summary>
        /// Produces one CSV data line with one quoted field per public property, in the same order
        /// as GetColumns.
        /// </summary>
        public string ConvertToCsvLine()
        {
            // string.Join drives the lazy GetPropertyValues sequence here, so every property is
            // read at this moment. Values changed later are not reflected in the returned string.
            // As with the header, no line break is appended.
            var data = string.Join(",", GetPropertyValues());
            return data;
        }

        /// <summary>
        /// Lazily yields one formatted value per property, so the reflection reads happen when
        /// string.Join enumerates the sequence.
        /// </summary>
        private IEnumerable<string> GetPropertyValues()
        {
            // Every public instance property is included, so adding a public property also adds a
            // CSV column in both the header and the data lines.
            var properties = GetType().GetProperties();

            // GetType() returns the runtime type, so a derived class's public properties are also
            // read and become extra fields in both the header and the data line.
            foreach (var property in properties)
            {
                // GetValue boxes value-type properties, so int, bool, decimal and DateTime values
                // are never null here. Only string properties can take the empty-string branch,
                // and only when PopulateFromDataRow has not filled them. Embedded quotes are
                // doubled before wrapping: He said "hi" becomes "He said ""hi""". Commas and line
                // breaks inside a value stay inside the quotes.
                var value = property.GetValue(this);
                // ToString runs with the current culture, so dates and decimals are formatted
                // according to the thread's culture settings. A null value becomes an empty
                // string.
                var formattedValue = value == null ? string.Empty : value.ToString().Replace("\"", "\"\"");

                // Each value is wrapped in double quotes. For example, a name of Acme becomes
                // "Acme" and an empty value becomes "".
                formattedValue = "\"" + formattedValue + "\"";

                // Each field is yielded as soon as it is formatted. Nothing is cached, so
                // enumerating the sequence a second time reflects over the properties again.
                yield return formattedValue;
            }
        }

        /// <summary>
        /// Returns the property names in the same reflection order that GetPropertyValues uses, so
        /// each header lines up with its value.
        /// </summary>
        private IEnumerable<string> GetPropertyNames()
        {
            // The property name is used as the column header as it stands, for example CM03_CUST.
            var names = GetType().GetProperties().Select(property => property.Name);

            // Select is deferred, so the property list is walked when GetColumns joins it, not
            // when this method returns.
            return names;
        }
    }
