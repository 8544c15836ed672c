using System;

namespace SydeTor.Agent.AppControl;

/// <summary>The outcome of an OAuth token grant: the access token, the granted scope
/// (if any), and the resource the token is bound to.</summary>
public sealed record McpOAuthResult(string AccessToken, string? Scope, Uri Resource);
