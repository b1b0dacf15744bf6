/*
 * Keeps the ASP.NET Core Identity role store in step with the fixed list in
 * ApplicationRoles.AllRoles through an injected RoleManager. SeedRolesAsync passes every listed
 * name to EnsureRoleExistsAsync, which creates a role only when the store lacks it and logs,
 * rather than throws, when a create fails. ValidateRolesExistAsync and GetExistingRolesAsync run
 * the same per-role existence query and write nothing: one reports whether any role is missing,
 * the other returns those present.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;

namespace BRIBERIX.Core.Models.Authorization
{
    /// <summary>
    /// Service for seeding application roles
    /// </summary>
    public class RoleSeedingService
    {
        private readonly RoleManager<IdentityRole> _roleManager;
        private readonly ILogger<RoleSeedingService> _logger;

        public RoleSeedingService(
            RoleManager<IdentityRole> roleManager,
            ILogger<RoleSeedingService> logger)
        {
            _roleManager = roleManager;
            _logger = logger;
        }

        /// <summary>
        /// Seeds all application roles to the database
        /// </summary>
        public async Task SeedRolesAsync()
        {
            _logger.LogInformation("Starting role seeding process...");

            // Roles are handled one at a time, each existence check and create awaited before the
            // next name starts.
            foreach (var roleName in ApplicationRoles.AllRoles)
            {
                await EnsureRoleExistsAsync(roleName);
            }

            _logger.LogInformation("Role seeding process completed.");
        }

        /// <summary>
        /// Ensures a specific role exists in the database
        /// </summary>
        public async Task EnsureRoleExistsAsync(string roleName)
        {
            // Names outside AllRoles, including null or empty ones, are skipped with a warning, so
            // this public method creates only listed roles.
            if (!ApplicationRoles.IsValidRole(roleName))
            {
                _logger.LogWarning("Attempted to seed invalid role: {RoleName}", roleName);
                return;
            }

            // Checking first makes seeding repeatable: a second run leaves existing roles
            // untouched and only logs them at debug level.
            if (!await _roleManager.RoleExistsAsync(roleName))
            {
                var result = await _roleManager.CreateAsync(new IdentityRole(roleName));
                if (result.Succeeded)
                {
                    _logger.LogInformation("Created role: {RoleName}", roleName);
                }
                else
                {
                    // All Identity error descriptions are joined with commas into the log; the
                    // caller gets no failure signal and SeedRolesAsync moves on to the next role.
                    _logger.LogError("Failed to create role {RoleName}: {Errors}", 
                        roleName, string.Join(", ", result.Errors.Select(e => e.Description)));
                }
            }
            else
            {
                _logger.LogDebug("Role already exists: {RoleName}", roleName);
            }
        }

        /// <summary>
        /// Validates that all required roles exist in the database
        /// </summary>
        public async Task<bool> ValidateRolesExistAsync()
        {
            // Every role is checked rather than stopping at the first gap, so the warning lists
            // all missing names at once.
            var missingRoles = new List<string>();

            foreach (var roleName in ApplicationRoles.AllRoles)
            {
                if (!await _roleManager.RoleExistsAsync(roleName))
                {
                    missingRoles.Add(roleName);
                }
            }

            // With 14 names in AllRoles, a single missing role is enough to return false.
            if (missingRoles.Any())
            {
                _logger.LogWarning("Missing roles in database: {MissingRoles}", string.Join(", ", missingRoles));
                return false;
            }

            _logger.LogInformation("All application roles exist in database.");
            return true;
        }

        /// <summary>
        /// Gets all existing roles from the database
        /// </summary>
        public async Task<List<string>> GetExistingRolesAsync()
        {
            // Results keep AllRoles order, and roles in the store that AllRoles does not list are
            // never returned because only listed names are queried.
            var existingRoles = new List<string>();

            foreach (var roleName in ApplicationRoles.AllRoles)
            {
                if (await _roleManager.RoleExistsAsync(roleName))
                {
                    existingRoles.Add(roleName);
                }
            }

            return existingRoles;
        }
    }
}
