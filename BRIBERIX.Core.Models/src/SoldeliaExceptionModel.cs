/*
 * Records one exception entry entirely as text, with date and time in separate strings. No string
 * property has a default, so each starts null.
 */
namespace BRIBERIX.Core.Models;

public class SoldeliaExceptionModel
{
    public int Id { get; set; }
    public string transferstring { get; set;}
    public string seqnum { get; set; }
    public string exception { get; set; }
    public string error { get; set; }
    public string datein { get; set; }
    public string timein { get; set; }
    public string status { get; set; }
    public string comment { get; set; }
}
