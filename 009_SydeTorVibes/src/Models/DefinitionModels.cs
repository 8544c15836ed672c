/*
 * Plain serializable models describe a Vibe application: its source code, an optional compiled
 * backend as base64 text, a view grid kept as raw JSON text, an install state, messaging
 * connectors and learned instructions. The source-generated context registers only the root
 * definition, and the generator reaches the connector specs, learned instructions and enums
 * through its properties. Initializers mean that a definition created with new, or read from JSON
 * that omits a member, has empty strings and lists instead of nulls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace SydeTor.Vibes.Models;

[JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata)]
[JsonSerializable(typeof(VibeAppDefinition))]
public partial class VibeDefinitionJsonContext : JsonSerializerContext;

/// <summary>
/// Complete definition of a Vibe application. This is the DTO for the API and the UI.
/// </summary>
public class VibeAppDefinition
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Icon { get; set; } = "cell_tower";
    public string MainAgent { get; set; } = "OrchestratorAgent";
    public string BackendCode { get; set; } = string.Empty;
    public string? BackendDllBase64 { get; set; }
    /// <summary>
    /// Stored as JSON text rather than parsed; the default is an empty JSON array, so parsing an
    /// untouched definition yields zero items.
    /// </summary>
    public string ViewGridJson { get; set; } = "[]";
    public string State { get; set; } = "Uninstalled"; // Uninstalled, Installed
    public List<VibeMessagingConnectorSpec> MessagingConnectors { get; set; } = [];

    public string FrontendCode { get; set; } = string.Empty;
    public List<VibeLearnedInstruction> LearnedInstructions { get; set; } = [];
}

/// <summary>
/// Values are distinct bits meant to be combined; Duplex is 1 | 4 = 5, so a spec counts as Duplex
/// only when both Send and Receive are set.
/// </summary>
public enum VibeMessagingConnectorCapabilities
{
    None = 0,
    Send = 1,
    Poll = 2,
    Receive = 4,
    ManualSmoke = 8,
    Local = 16,
    Daemon = 32,
    Duplex = Send | Receive
}

public enum VibeMessagingConnectorSetupKind
{
    None = 0,
    LocalProofKey = 1,
    Smtp = 2,
    Twilio = 3
}

public enum VibeLearnedInstructionStatus
{
    Active,
    Retired,
    Imported
}

public class VibeLearnedInstruction
{
    /// <summary>
    /// Each new instance gets a fresh GUID as 32 hex digits without hyphens; a deserialized Id
    /// replaces it, and CreatedUtc likewise records construction time unless the JSON supplies one.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("n");
    public int Revision { get; set; } = 1;
    public string Trigger { get; set; } = string.Empty;
    public string Instruction { get; set; } = string.Empty;
    public string? Evidence { get; set; } = string.Empty;
    public VibeLearnedInstructionStatus Status { get; set; } = VibeLearnedInstructionStatus.Active;
    public string? SupersedesId { get; set; }
    public bool Shippable { get; set; } = true;
    /// <summary>
    /// Separate from Status, which has its own Imported value; nothing in this model keeps the two
    /// in step.
    /// </summary>
    public bool Imported { get; set; }
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public DateTime? RetiredUtc { get; set; }
    public string? RetirementReason { get; set; }
}
