namespace BRIBERIX.Core.Models;

/// <summary>
/// A photo taken for a ticket (the TicketPhotos table).
/// </summary>
public class TicketPhoto
{
    public int Id { get; set; }
}
