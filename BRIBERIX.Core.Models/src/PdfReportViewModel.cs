/*
 * Bundles a PDF report's title, generation time, column headers and rows as string-keyed
 * dictionaries, plus optional style and header color.
 */
using System.Collections.Generic;

namespace BRIBERIX.Core.Models
{
    public class PdfReportViewModel<T>
    {
        public string Title { get; set; }

        public DateTime DateGenerated { get; set; }

        public IEnumerable<Dictionary<string, object>>? Data { get; set; }

        public List<string> ColumnHeaders { get; set; }

        public string? ReportStyle { get; set; }

        public string? HeaderColor { get; set; }
    }
}
