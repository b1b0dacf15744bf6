/*
 * Stores a report definition as one JSON string under an integer Id.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BRIBERIX.Core.Models
{
    public class ReportSettings
    {
        public int Id { get; set; }
        public string? ReportJson { get; set; }
    }
}
