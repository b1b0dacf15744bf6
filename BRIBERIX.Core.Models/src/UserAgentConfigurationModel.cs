namespace BRIBERIX.Core.Models;

/// <summary>
/// A user agent as the portal returns it from Agent/getuseragents and Agent/getuseragent.
/// </summary>
public class UserAgentConfigurationModel
{
    public int Id { get; set; }
}
