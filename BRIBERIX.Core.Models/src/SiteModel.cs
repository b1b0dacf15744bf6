namespace BRIBERIX.Core.Models;

/// <summary>
/// A site, shaped like CompanyModel: required text fields default to an empty string and only
/// Address2 may be null (the Sites table in 017's migration snapshot).
/// </summary>
public class SiteModel
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string? Address2 { get; set; }
    public string City { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
    public string ZipCode { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
}
