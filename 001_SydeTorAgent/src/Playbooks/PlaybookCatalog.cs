/*
 * Playbook catalog vocabulary: the tier a playbook ships in, the lane each step runs through (CRM,
 * direct API, guided browser, secret handoff, time gate or review), and each step's status.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using SydeTor.Agent.Catalog;

namespace SydeTor.Agent.Playbooks;

/// <summary>Tier/pack fields are schema-ready for worker-owned pack delivery without changing the thread model.</summary>
public enum PlaybookCatalogTier { Included, ProPack, PartnerPack, WorkspaceCustom }
public enum PlaybookStepExecutionLane
{
    CrmAutomatic,
    DirectServiceApi,
    BrowserOrConsoleGuided,
    SecretVaultHandoff,
    TimeGateOrHumanReview,
}
public enum PlaybookStepStatus { Pending, ActionRequired, WaitingExternalGate, Blocked, Completed }
