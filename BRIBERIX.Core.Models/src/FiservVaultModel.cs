using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BRIBERIX.Core.Models
{
    /// <summary>
    /// Maps to the FiservVaultProfiles table; Site and Company hold text labels while SiteId and
    /// CompanyId hold the numeric ids used for filtering.
    /// </summary>
    [Table("FiservVaultProfiles")]
    public class FiservVaultModel
    {
        /// <summary>
        /// Every column other than the key is nullable, so a row can be saved before the profile,
        /// account or merchant id is known.
        /// </summary>
        [Key]
        public int Id { get; set; }
        
        /// <summary>
        /// The Fiserv Vault Profile ID
        /// </summary>
        public string? ProfileId { get; set; }
        
        /// <summary>
        /// Account ID associated with this vault profile
        /// </summary>
        public string? AccountId { get; set; }
        
        /// <summary>
        /// Merchant ID for Fiserv calls
        /// </summary>
        public string? MerchantId { get; set; }
        
        /// <summary>
        /// Customer name or identifier
        /// </summary>
        public string? CustomerName { get; set; }
        
        /// <summary>
        /// Site identifier
        /// </summary>
        public string? Site { get; set; }
        
        /// <summary>
        /// Company identifier
        /// </summary>
        public string? Company { get; set; }
        
        /// <summary>
        /// SiteId foreign key for filtering
        /// </summary>
        public int? SiteId { get; set; }
        
        /// <summary>
        /// CompanyId foreign key for filtering
        /// </summary>
        public int? CompanyId { get; set; }
    }
}
