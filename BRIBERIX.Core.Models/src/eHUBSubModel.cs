namespace BRIBERIX.Core.Models;

/// <summary>
/// An eHUB subscription row (the eHUBSubscriptions table).
/// </summary>
public class eHUBSubModel
{
    public int Id { get; set; }
}
