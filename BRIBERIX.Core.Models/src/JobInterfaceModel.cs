namespace BRIBERIX.Core.Models;

/// <summary>
/// A job interface row (the JobInterfaces table).
/// </summary>
public class JobInterfaceModel
{
    public int Id { get; set; }
}
