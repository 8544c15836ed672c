/*
 * Converts an agent library installation to and from JSON nested under a single outer property.
 * Reading returns null instead of throwing for blank input, malformed JSON or any record that
 * fails the version, identifier, template and source checks, so callers get either null or a
 * record that passed every check.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace SydeTor.Agent.Library
{
    /// <summary>
    /// Serializes and validates agent library installation metadata stored as JSON.
    /// </summary>
    public static class AgentLibraryMetadata
    {
        /// <summary>
        /// Web defaults give camelCase property names on write and case-insensitive matching on
        /// read.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

        public static string Write(AgentLibraryInstallation installation)
            => JsonSerializer.Serialize(new Envelope(installation), Json);

        public static AgentLibraryInstallation? Read(string? metadataJson)
        {
            if (string.IsNullOrWhiteSpace(metadataJson))
            {
                return null;
            }

            try
            {
                var installation = JsonSerializer.Deserialize<Envelope>(metadataJson, Json)?.AgentLibrary;
                // Only schema version 1 is accepted; an empty Guid in any of the three ids, a
                // blank template field, or a null or empty source list rejects the record.
                return installation is null
                       || installation.SchemaVersion != 1
                       || installation.ProfileId == Guid.Empty
                       || installation.ScheduledTaskId == Guid.Empty
                       || installation.OwningDeviceId == Guid.Empty
                       || string.IsNullOrWhiteSpace(installation.TemplateId)
                       || string.IsNullOrWhiteSpace(installation.TemplateVersion)
                       || installation.Sources is null
                       || installation.Sources.Count == 0
                       || !AllSourcesValid(installation.Sources)
                    ? null
                    : installation;
            }
            catch (JsonException)
            {
                // Malformed JSON is treated like failed validation; other exception types are not
                // caught here.
                return null;
            }
        }

        private static bool AllSourcesValid(IReadOnlyList<AgentLibrarySourceBinding> sources)
        {
            foreach (var source in sources)
            {
                // One bad source rejects the whole installation; an http address or a relative
                // path fails the https check.
                if (source is null
                    || source.SourceId == Guid.Empty
                    || string.IsNullOrWhiteSpace(source.ProviderId)
                    || string.IsNullOrWhiteSpace(source.AccountLabel)
                    || !Uri.TryCreate(source.HomeUrl, UriKind.Absolute, out var homeUri)
                    || homeUri.Scheme != Uri.UriSchemeHttps)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Gives the JSON its outer agentLibrary property; if that property is absent, AgentLibrary
        /// is null and Read returns null.
        /// </summary>
        private sealed record Envelope(AgentLibraryInstallation? AgentLibrary);
    }
}
