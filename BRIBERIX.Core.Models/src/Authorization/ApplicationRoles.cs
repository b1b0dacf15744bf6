using System;

namespace BRIBERIX.Core.Models.Authorization
{
    /// <summary>
    /// Application roles for role-based authorization with Entra ID integration
    /// </summary>
    public static class ApplicationRoles
    {
        /// <summary>
        /// Administrator with full system access
        /// </summary>
        public const string Admin = "Admin";

        /// <summary>
        /// Standard user with basic access
        /// </summary>
        public const string User = "User";

        /// <summary>
        /// Credit card processing operations
        /// </summary>
        public const string CreditCard = "CreditCard";

        /// <summary>
        /// V90 system access
        /// </summary>
        public const string V90 = "V90";

        /// <summary>
        /// NiteOwl system access
        /// </summary>
        public const string NiteOwl = "NiteOwl";

        /// <summary>
        /// Republic system access
        /// </summary>
        public const string Republic = "Republic";

        /// <summary>
        /// Reporting capabilities
        /// </summary>
        public const string Report = "Report";

        /// <summary>
        /// Inventory management
        /// </summary>
        public const string Inventory = "Inventory";

        /// <summary>
        /// Soldelia system access
        /// </summary>
        public const string Soldelia = "Soldelia";

        /// <summary>
        /// Pampa system access
        /// </summary>
        public const string Pampa = "Pampa";

        /// <summary>
        /// TicketX system access
        /// </summary>
        public const string TicketX = "TicketX";

        /// <summary>
        /// NTEP certification operations
        /// </summary>
        public const string NTEP = "NTEP";

        /// <summary>
        /// Unattended operations access
        /// </summary>
        public const string Unattended = "Unattended";

        /// <summary>
        /// SI Group system access
        /// </summary>
        public const string SIGroup = "SIGroup";

        /// <summary>
        /// All available application roles
        /// </summary>
        public static readonly string[] AllRoles = new[]
        {
            Admin,
            User,
            CreditCard,
            V90,
            NiteOwl,
            Republic,
            Report,
            Inventory,
            Soldelia,
            Pampa,
            TicketX,
            NTEP,
            Unattended,
            SIGroup
        };

        /// <summary>
        /// Client-facing roles (excludes administrative roles)
        /// </summary>
        public static readonly string[] ClientRoles = new[]
        {
            V90,
            NiteOwl,
            Republic,
            Soldelia,
            Pampa,
            TicketX,
            NTEP
        };

        /// <summary>
        /// System administrative roles
        /// </summary>
        public static readonly string[] SystemRoles = new[]
        {
            Admin,
            User,
            CreditCard,
            Report,
            Inventory,
            Unattended
        };

        /// <summary>
        /// Checks if a role name is valid
        /// </summary>
        public static bool IsValidRole(string roleName)
        {
            // Comparison is ordinal and case-sensitive, so "admin" is rejected while "Admin" is
            // accepted; null and empty return false.
            return !string.IsNullOrEmpty(roleName) && Array.Exists(AllRoles, role => role == roleName);
        }

        /// <summary>
        /// Gets all roles except the specified role
        /// </summary>
        public static string[] GetAllRolesExcept(string excludeRole)
        {
            // Returns a new array; if excludeRole is not a role, all 14 roles come back.
            return Array.FindAll(AllRoles, role => role != excludeRole);
        }
    }
}
