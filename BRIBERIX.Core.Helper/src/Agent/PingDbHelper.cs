using BRIBERIX.Core.Data;
using BRIBERIX.Core.Models;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace BRIBERIX.Core.Helper.Agent;

/// <summary>
/// Database helper for ping operations using BRIBERIX.Core.Data context
/// </summary>
public class PingDbHelper : IPing
{
    private readonly CoreContext _context;

    /// <summary>
    /// Initializes a new instance of PingDbHelper with CoreContext
    /// </summary>
    /// <param name="context">CoreContext instance for database operations</param>
    public PingDbHelper(CoreContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Records an agent ping, creating or updating its configuration
    /// </summary>
    public Task PingMotherShip(PingRequest request)
    {
        // A request without a hash or name is ignored. Nothing is written, and an already
        // completed task is returned.
        if (string.IsNullOrEmpty(request.Hash) || string.IsNullOrEmpty(request.Name))
            return Task.CompletedTask;

        // The hash is the lookup key. If several rows share it, the first is updated.
        var old = _context.AgentConfigurations.FirstOrDefault(x => x.Hash == request.Hash);
        // One timestamp feeds both LastStart and lastPing, so the two always agree.
        var now = DateTime.Now;

        if (old == null)
        {
            // An unknown hash creates a row with whatever company and site ids the request
            // carries, including 0.
            old = new AgentConfigurationModel
            {
                Hash = request.Hash,
                Name = request.Name,
                CompanyId = request.CompanyId,
                SiteId = request.SiteId,
                LastStart = now,
                Version = request.Version
            };
            // The "o" format stores round-trip text with fractional seconds and the local offset.
            old.SetParameter("lastPing", now.ToString("o"));
            _context.AgentConfigurations.Add(old);
        }
        else
        {
            // Only a request with both ids positive may overwrite the stored assignment. If either
            // id is 0, the stored CompanyId and SiteId stay as they are.
            if (request.CompanyId > 0 && request.SiteId > 0) // Registered
            {
                old.CompanyId = request.CompanyId;
                old.SiteId = request.SiteId;
                old.LastStart = now;
                old.Name = request.Name;
                old.Version = request.Version;
            }
            else
            {
                // keep old CompanyId/SiteId as they were set from the registered hub
                old.LastStart = now;
                old.Name = request.Name;
                old.Version = request.Version;
            }
            old.SetParameter("lastPing", now.ToString("o"));
            old.SetParameter("PhasedOut", "false"); // We are not phased out if we are pinging
        }

        // The save completes before the task is returned, so an awaiting caller finds the row
        // persisted.
        _context.SaveChanges();

        return Task.CompletedTask;
    }

    /// <summary>
    /// Records that an agent is leaving
    /// </summary>
    public Task TellMotherShipWeAreLeaving(PingRequest request)
    {
        if (string.IsNullOrEmpty(request.Hash) || string.IsNullOrEmpty(request.Name))
            return Task.CompletedTask;

        var old = _context.AgentConfigurations.FirstOrDefault(x => x.Hash == request.Hash);
        var now = DateTime.Now;

        // An agent unknown at leave time still gets a row. It has LastEnd set and no LastStart.
        if (old == null)
        {
            old = new AgentConfigurationModel
            {
                Hash = request.Hash,
                Name = request.Name,
                CompanyId = request.CompanyId,
                SiteId = request.SiteId,
                LastEnd = DateTime.Now,
                Version = request.Version
            };
            old.SetParameter("lastPing", now.ToString("o"));
            _context.AgentConfigurations.Add(old);
        }
        else
        {
            // Same rule as a ping: only a request with both ids positive replaces the stored
            // company and site.
            if (request.CompanyId > 0 && request.SiteId > 0)
            {
                old.CompanyId = request.CompanyId;
                old.SiteId = request.SiteId;
                old.LastEnd = DateTime.Now;
                old.Name = request.Name;
                old.Version = request.Version;
            }
            else
            {
                old.LastEnd = DateTime.Now;
                old.Name = request.Name;
                old.Version = request.Version;
            }
            // lastPing is also refreshed on leaving, so it marks the last contact of either kind.
            old.SetParameter("lastPing", now.ToString("o"));
        }

        _context.SaveChangesAsync(); // fire and forget

        return Task.CompletedTask;
    }

    /// <summary>
    /// Register unregistered device in the system when someone accesses the RegisteredHub endpoint
    /// </summary>
    /// <param name="request">Ping request containing device information</param>
    /// <returns>Task</returns>
    public Task RegisterUnregisteredDevice(PingRequest request)
    {
        if (string.IsNullOrEmpty(request.Hash) || string.IsNullOrEmpty(request.Name))
            return Task.CompletedTask;

        var existing = _context.AgentConfigurations.FirstOrDefault(x => x.Hash == request.Hash);
        var now = DateTime.Now;

        if (existing == null)
        {
            // Create new agent configuration for unregistered device
            existing = new AgentConfigurationModel
            {
                Hash = request.Hash,
                Name = request.Name + " (UNREGISTERED)", // Mark as unregistered
                CompanyId = 0, // 0 means unregistered - not assigned to any company/site
                SiteId = 0,
                LastStart = DateTime.Now,
                Version = request.Version ?? "Unknown",
            };
            // FirstSeenDate is written only on creation. Later calls set LastSeenDate instead.
            existing.SetParameter("UnregisteredDevice", "true");
            existing.SetParameter("FirstSeenDate", DateTime.Now.ToString("o"));
            existing.SetParameter("NeedsReview", "true");
            existing.SetParameter("lastPing", now.ToString("o"));
            _context.AgentConfigurations.Add(existing);
        }
        else
        {
            // Update existing device; registered agents keep their name and flags
            var isRegistered = existing.CompanyId > 0 && existing.SiteId > 0;
            existing.LastStart = DateTime.Now;
            // Registration is judged from the stored row, not the request. Each call rebuilds the
            // name from request.Name, so the suffix is not repeated, and a registered agent keeps
            // its name and flags.
            if (!isRegistered)
                existing.Name = request.Name + " (UNREGISTERED)";
            // Here a null version becomes "Unknown". The other methods store a null version as is.
            existing.Version = request.Version ?? "Unknown";
            if (!isRegistered)
                existing.SetParameter("UnregisteredDevice", "true");
            existing.SetParameter("LastSeenDate", DateTime.Now.ToString("o"));
            if (!isRegistered)
                existing.SetParameter("NeedsReview", "true");
            existing.SetParameter("lastPing", now.ToString("o"));
        }

        _context.SaveChanges();

        return Task.CompletedTask;
    }
}
