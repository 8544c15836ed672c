using System.Collections.Concurrent;
using Sha256 = System.Security.Cryptography.SHA256;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.Runtime;

/// <summary>One route-switch request and its current state.</summary>
public sealed record RouteSwitchReceipt(
    string TurnId,
    string RequestId,
    string LaneName,
    string Provider,
    string Model,
    RouteSwitchStatus Status,
    string? Reason = null);
