using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;

namespace BRIBERIX.Core.Models.Authorization
{
    /// <summary>
    /// Service for validating role assignments and ensuring roles exist
    /// </summary>
    public class RoleValidationService
    {
        private readonly RoleManager<IdentityRole> _roleManager;
        private readonly ILogger<RoleValidationService> _logger;

        public RoleValidationService(
            RoleManager<IdentityRole> roleManager,
            ILogger<RoleValidationService> logger)
        {
            _roleManager = roleManager;
            _logger = logger;
        }

        /// <summary>
        /// Validates if a role name is valid and exists in the database
        /// </summary>
        public async Task<bool> CanAssignRoleAsync(string roleName)
        {
            // The same check runs inside IsValidRole; here it adds its own warning message.
            if (string.IsNullOrEmpty(roleName))
            {
                _logger.LogWarning("Role name is null or empty");
                return false;
            }

            // Check if it's a valid application role
            if (!ApplicationRoles.IsValidRole(roleName))
            {
                _logger.LogWarning("Invalid role name: {RoleName}", roleName);
                return false;
            }

            // Check if the role exists in the database
            if (!await _roleManager.RoleExistsAsync(roleName))
            {
                _logger.LogWarning("Role does not exist in database: {RoleName}", roleName);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Validates multiple roles and returns invalid roles
        /// </summary>
        public async Task<(bool isValid, List<string> invalidRoles)> ValidateRolesForAssignmentAsync(string[] roleNames)
        {
            var invalidRoles = new List<string>();

            // A null roleNames array throws; an empty array returns valid with an empty list, and
            // duplicate names are reported once per occurrence.
            foreach (var roleName in roleNames)
            {
                if (!await CanAssignRoleAsync(roleName))
                {
                    invalidRoles.Add(roleName);
                }
            }

            return (!invalidRoles.Any(), invalidRoles);
        }

        /// <summary>
        /// Gets all valid roles that can be assigned
        /// </summary>
        public async Task<List<string>> GetValidAssignableRolesAsync()
        {
            var validRoles = new List<string>();

            // One database lookup per role, so this makes 14 round trips.
            foreach (var roleName in ApplicationRoles.AllRoles)
            {
                if (await CanAssignRoleAsync(roleName))
                {
                    validRoles.Add(roleName);
                }
            }

            return validRoles;
        }

        /// <summary>
        /// Validates role assignment for a specific user
        /// </summary>
        public async Task<bool> ValidateUserRoleAssignmentAsync(IdentityUser user, string roleName)
        {
            // Only null is checked here; the user is not compared against the database.
            if (user == null)
            {
                _logger.LogWarning("User is null for role assignment validation");
                return false;
            }

            if (!await CanAssignRoleAsync(roleName))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Logs role assignment validation for auditing
        /// </summary>
        public void LogRoleAssignmentValidation(string userEmail, string roleName, bool isValid)
        {
            if (isValid)
            {
                _logger.LogInformation("Role assignment validated successfully: User={UserEmail}, Role={RoleName}", 
                    userEmail, roleName);
            }
            else
            {
                _logger.LogWarning("Role assignment validation failed: User={UserEmail}, Role={RoleName}", 
                    userEmail, roleName);
            }
        }
    }
}
