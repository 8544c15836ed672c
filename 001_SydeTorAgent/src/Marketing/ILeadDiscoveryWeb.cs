using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.Common;
using SydeTor.Common.Search;
using SydeTor.LlmRouting;

namespace SydeTor.Agent.Marketing;

/// <summary>Exact, locally capped web reads of independent business pages.</summary>
public interface ILeadDiscoveryWeb
{
    /// <summary>
    /// count limits the hits asked for, and the implementation applies its own local cap as well.
    /// </summary>
    Task<IReadOnlyList<LeadSearchHit>> SearchAsync(string query, int count, CancellationToken ct);
    Task<LeadPage> ReadAsync(string url, CancellationToken ct);
}

/// <summary>Durable idempotent prospect storage behind the shared lead sink.</summary>
public interface ILeadProspectSink
{
    /// <summary>
    /// A domain check lets the caller skip a business that is already stored, before it reads or
    /// saves it.
    /// </summary>
    Task<bool> ContainsDomainAsync(string domain, CancellationToken ct);
    Task<bool> SaveAsync(ResearchedLead lead, CancellationToken ct);
}
