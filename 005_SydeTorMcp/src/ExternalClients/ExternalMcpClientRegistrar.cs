/*
 * Turns a located client and a server registration into reads and edits of that client's
 * configuration file. Every public operation picks a format from the client's config kind, goes
 * through the one shared file store, and translates what comes back. Status checks and entry reads
 * report unreadable or unsupported files as a ConfigProblem state or a null result instead of
 * throwing. Connect and Disconnect hand the store a callback that edits the current snapshot, and
 * map the store's write outcome onto a change outcome.
 */
using System;
using System.Collections.Generic;

namespace SydeTor.Mcp.ExternalClients;

/// <summary>
/// Reads and changes an external client's configuration with regard to SydeTor's own servers.
/// </summary>
public sealed class ExternalMcpClientRegistrar
{
    private readonly McpClientConfigFileStore _store;
    private readonly IMcpClientConfigFormat _jsonFormat;
    private readonly IMcpClientConfigFormat _codexFormat;

    /// <summary>
    /// Each collaborator can be swapped, for example in tests; a null argument gets the default
    /// built here.
    /// </summary>
    public ExternalMcpClientRegistrar(
        McpClientConfigFileStore? store = null,
        IMcpClientConfigFormat? jsonFormat = null,
        IMcpClientConfigFormat? codexFormat = null)
    {
        _store = store ?? new McpClientConfigFileStore("mcp", null);
        _jsonFormat = jsonFormat ?? new JsonMcpServersConfigFormat();
        _codexFormat = codexFormat ?? new CodexTomlConfigFormat(60);
    }

    /// <summary>
    /// Throws for any kind that has no format, so a new config kind needs a case here before any
    /// method below can handle it.
    /// </summary>
    public IMcpClientConfigFormat FormatFor(ExternalMcpClientConfigKind kind) => kind switch
    {
        ExternalMcpClientConfigKind.JsonMcpServers => _jsonFormat,
        ExternalMcpClientConfigKind.CodexToml => _codexFormat,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
    };

    /// <summary>
    /// How <paramref name="registration"/> stands in <paramref name="location"/>.  A file Lanverel
    /// Code cannot safely edit is reported as such rather than overwritten.
    /// </summary>
    public ExternalMcpClientStatus GetStatus(ExternalMcpClientLocation location, McpServerRegistration registration)
    {
        ArgumentNullException.ThrowIfNull(location);
        ArgumentNullException.ThrowIfNull(registration);

        // With no path the client cannot be looked at at all, so it counts as not installed
        // whatever the locator decided.
        if (location.ConfigPath is null)
        {
            return new ExternalMcpClientStatus(location, ExternalMcpClientConnectionState.NotInstalled, null, null);
        }

        var snapshot = _store.Read(location.ConfigPath);
        if (snapshot.Problem is not null)
        {
            return new ExternalMcpClientStatus(location, ExternalMcpClientConnectionState.ConfigProblem, null, snapshot.Problem);
        }

        var inspection = FormatFor(location.Client.ConfigKind).Inspect(snapshot.Content, registration.ServerName);
        if (!inspection.IsValid)
        {
            return new ExternalMcpClientStatus(location, ExternalMcpClientConnectionState.ConfigProblem, null, inspection.Problem);
        }

        // Problems take priority over absence: an invalid or uneditable file without our entry
        // still reports ConfigProblem, never NotConnected.
        if (!inspection.HasEntry)
        {
            if (!inspection.CanEdit)
            {
                return new ExternalMcpClientStatus(location, ExternalMcpClientConnectionState.ConfigProblem, null, inspection.Problem);
            }

            // A readable, editable file without our entry reads as NotConnected only when the
            // client is installed; otherwise the client is treated as absent.
            return new ExternalMcpClientStatus(
                location,
                location.IsInstalled ? ExternalMcpClientConnectionState.NotConnected : ExternalMcpClientConnectionState.NotInstalled,
                null,
                null);
        }

        // An entry is present but the file cannot be edited; it is still passed back so callers
        // can show what the client runs.
        if (!inspection.CanEdit)
        {
            return new ExternalMcpClientStatus(location, ExternalMcpClientConnectionState.ConfigProblem, inspection.Entry, inspection.Problem);
        }

        // Without an entry of our own to compare against, only presence can be reported.
        if (registration.Entry is null)
        {
            return new ExternalMcpClientStatus(location, ExternalMcpClientConnectionState.Configured, inspection.Entry, null);
        }

        // Connected needs the client's entry to equal ours by McpServerLaunchEntry.Equals; any
        // difference reads as NeedsUpdate, which a later Connect would overwrite.
        return new ExternalMcpClientStatus(
            location,
            registration.Entry.Equals(inspection.Entry)
                ? ExternalMcpClientConnectionState.Connected
                : ExternalMcpClientConnectionState.NeedsUpdate,
            inspection.Entry,
            null);
    }

    /// <summary>
    /// What the configuration file says about <paramref name="serverName"/>, or null when there
    /// is no server of that name.  A file that cannot be read yields null too.
    /// </summary>
    public McpServerLaunchEntry? ReadConfiguredEntry(ExternalMcpClientLocation location, string serverName)
    {
        // Unlike Disconnect, serverName is not checked here and goes straight to the format's
        // Inspect.
        ArgumentNullException.ThrowIfNull(location);

        if (location.ConfigPath is null)
        {
            return null;
        }

        var snapshot = _store.Read(location.ConfigPath);
        if (snapshot.Problem is not null)
        {
            return null;
        }

        var inspection = FormatFor(location.Client.ConfigKind).Inspect(snapshot.Content, serverName);
        // An invalid file gives null, so callers cannot tell it apart from a server that simply
        // has no entry.
        return inspection.IsValid ? inspection.Entry : null;
    }

    /// <summary>
    /// Records <paramref name="registration"/>'s server with the client, creating the file if
    /// need be.
    /// </summary>
    public ExternalMcpClientChangeResult Connect(ExternalMcpClientLocation location, McpServerRegistration registration)
    {
        ArgumentNullException.ThrowIfNull(location);
        ArgumentNullException.ThrowIfNull(registration);

        // This comes first, so an unavailable server reports ServerUnavailable even when the
        // client is also missing.
        if (registration.Entry is not { } entry)
        {
            return new ExternalMcpClientChangeResult(
                ExternalMcpClientChangeOutcome.ServerUnavailable, location, Problem: registration.UnavailableReason);
        }

        // Without a known configuration file or an installed client there is nothing to write.
        if (location.ConfigPath is null || !location.IsInstalled)
        {
            return new ExternalMcpClientChangeResult(ExternalMcpClientChangeOutcome.ClientNotFound, location);
        }

        var format = FormatFor(location.Client.ConfigKind);
        // The edit runs against the snapshot the store reads, and keeps that file's own newline
        // style.
        var result = _store.Update(location.ConfigPath, snapshot =>
            format.Upsert(snapshot.Content, registration.ServerName, entry, new McpClientConfigTextStyle(snapshot.NewLine)));

        // Only Changed carries a backup path; Unchanged means the entry was already present, and
        // any outcome not listed becomes Failed.
        return result.Outcome switch
        {
            McpClientConfigWriteOutcome.Changed => new ExternalMcpClientChangeResult(
                ExternalMcpClientChangeOutcome.Connected, location, result.BackupPath),
            McpClientConfigWriteOutcome.Unchanged => new ExternalMcpClientChangeResult(
                ExternalMcpClientChangeOutcome.AlreadyConnected, location),
            McpClientConfigWriteOutcome.Refused => new ExternalMcpClientChangeResult(
                ExternalMcpClientChangeOutcome.Refused, location, Problem: result.Problem),
            _ => new ExternalMcpClientChangeResult(
                ExternalMcpClientChangeOutcome.Failed, location, Problem: result.Problem),
        };
    }

    /// <summary>
    /// Removes <paramref name="serverName"/>'s entry, whatever it holds.  A missing file is
    /// left missing.
    /// </summary>
    public ExternalMcpClientChangeResult Disconnect(ExternalMcpClientLocation location, string serverName)
    {
        ArgumentNullException.ThrowIfNull(location);
        // Unlike Connect, the name is validated here because it comes straight from the caller
        // rather than from a registration.
        ArgumentException.ThrowIfNullOrWhiteSpace(serverName);

        // Installation is not checked, so an entry can still be removed from a client the locator
        // no longer finds, as long as a path is known.
        if (location.ConfigPath is null)
        {
            return new ExternalMcpClientChangeResult(ExternalMcpClientChangeOutcome.ClientNotFound, location);
        }

        var format = FormatFor(location.Client.ConfigKind);
        // A missing file gets the Unchanged edit, so it reports AlreadyDisconnected and no empty
        // file is created.
        var result = _store.Update(location.ConfigPath, snapshot =>
            snapshot.Exists
                ? format.Remove(snapshot.Content, serverName, new McpClientConfigTextStyle(snapshot.NewLine))
                : McpClientConfigEdit.Unchanged());

        // Same mapping as in Connect, with Disconnected and AlreadyDisconnected in place of the
        // connect outcomes.
        return result.Outcome switch
        {
            McpClientConfigWriteOutcome.Changed => new ExternalMcpClientChangeResult(
                ExternalMcpClientChangeOutcome.Disconnected, location, result.BackupPath),
            McpClientConfigWriteOutcome.Unchanged => new ExternalMcpClientChangeResult(
                ExternalMcpClientChangeOutcome.AlreadyDisconnected, location),
            McpClientConfigWriteOutcome.Refused => new ExternalMcpClientChangeResult(
                ExternalMcpClientChangeOutcome.Refused, location, Problem: result.Problem),
            _ => new ExternalMcpClientChangeResult(
                ExternalMcpClientChangeOutcome.Failed, location, Problem: result.Problem),
        };
    }
}
