/*
 * Extends the ASP.NET Core Identity user with optional company and site links, an admin flag and
 * Entra group sync data.
 */
using Microsoft.AspNetCore.Identity;
using System;
using System.Collections.Generic;

namespace BRIBERIX.Core.Models
{
    public class BRIBERIXIdentityModel : IdentityUser
    {
        public int? CompanyId { get; set; }
        public int? SiteId { get; set; }
        public string? _pass { get; set; }
        public bool IsAdmin { get; set; } = false; // Default to false for security
        
        // Entra ID Group Sync Properties
        public DateTime? LastEntraSyncDate { get; set; }
        /// <summary>
        /// Starts as an empty list, so callers can add groups without a null check.
        /// </summary>
        public virtual ICollection<UserEntraGroup> EntraGroups { get; set; } = new List<UserEntraGroup>();
    }
}
