/*
 * Validates and stores the writer-fence inventory for one profile. The constructor copies each
 * resource's boundary list into a read-only array, then checks the whole set before assigning any
 * property. A plan exists only if every boundary kind is covered by some resource; RemoteAuthority
 * is required only when requested.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

using System.Security.Cryptography;

using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Agent.Catalog;

namespace SydeTor.Agent.Procedures;

public sealed class AgentProcedureAuthorityFencePlan
{
    public AgentProcedureAuthorityFencePlan(string profileId,
    IEnumerable<AgentProcedureAuthorityFenceResource> resources,
    bool requiresRemoteAuthority)
    {
        // Taking 33 rather than 32 lets the length check below catch an oversized input without
        // enumerating all of it.
        AgentProcedureAuthorityFenceResource[] values = resources.Take(33).Select(r =>
            r with { Boundaries = Array.AsReadOnly(r.Boundaries.ToArray()) }).ToArray();
        // Rejects a blank profile or one over 200 chars, fewer than one or more than 32 resources,
        // and any resource with a blank or over-4096-char path, an undefined kind, or an empty,
        // undefined or duplicated boundary.
        if (string.IsNullOrWhiteSpace(profileId) || profileId.Length > 200
            || values.Length is < 1 or > 32 || values.Any(r =>
                string.IsNullOrWhiteSpace(r.HostPath) || r.HostPath.Length > 4096
                || !Enum.IsDefined(r.Kind) || r.Boundaries.Count == 0
                || r.Boundaries.Any(b => !Enum.IsDefined(b))
                || r.Boundaries.Distinct().Count() != r.Boundaries.Count)
            || Enum.GetValues<AgentProcedureAuthorityBoundary>()
                .Where(b => b != AgentProcedureAuthorityBoundary.RemoteAuthority || requiresRemoteAuthority)
                .Any(b => !values.Any(r => r.Boundaries.Contains(b))))
            throw new ArgumentException("The complete finite actual writer-fence inventory is required.");
        ProfileId = profileId; Resources = Array.AsReadOnly(values); RequiresRemoteAuthority = requiresRemoteAuthority;
    }
    public string ProfileId { get; }
    public IReadOnlyList<AgentProcedureAuthorityFenceResource> Resources { get; }
    public bool RequiresRemoteAuthority { get; }
}
