/*
 * Holds a fixed catalogue of four product descriptors and the approved links between them, and
 * probes the local computer to report the state of each companion app. ProbeLocalEcosystem runs
 * three independent probes against one SwarmLocalEnvironment. That environment supplies the
 * platform, base directories, search path and a process-start lookup, so tests can replace all of
 * them. Each probe looks first for its strongest evidence: a live control record with a matching
 * process, MCP entries in a config file, or a control token with a usable port. It then falls back
 * to install or data paths. Every file read is guarded, so a missing, locked or malformed file
 * counts as absent rather than failing the whole snapshot.
 */
using System.Diagnostics;
using System.Text.Json;

namespace SydeTor.Abstractions.Ecosystem;

/// <summary>
/// Shared vocabulary for the SydeTor/Lanverel product family: layout-independent
/// product metadata and the approved cross-product bridges.
///
/// <para><b>Lanverel</b> is the local communications and account hub
/// (Gmail, Outlook, Microsoft 365, any work IMAP, Apple Messages, files,
/// calendars, Matters, and local Whisper call notes), keeping work and personal separate.</para>
///
/// <para><b>Lanverel CRM</b> is the hosted client workspace at
/// <c>lanverel.example/products/crm</c> and <c>crm.lanverel.example</c>: contacts,
/// deal pipelines, proposals, support tickets, custom tables, and AI helpers.
/// It only sees <b>one work account the user explicitly opted into</b> through
/// the Lanverel bridge — never personal mail.</para>
///
/// <para><b>Lanverel Code</b> is the open-source multi-model coding client:
/// /compare --judge, refusal fallback, and portable CRM extensions. It signs into
/// Lanverel CRM over OAuth 2.1 MCP and can message goals from Lanverel's Agent inbox.</para>
///
/// <para><b>SwarmSpan</b> is the Mac/PC local bridge: searchable clipboard history,
/// SHA-256 verified LAN files, and coordinated multi-machine builds.
/// </para>
/// </summary>
public static class SwarmProductFamily
{
    /// <summary>
    /// Base origin for the hosted workspace. DefaultCrmMcpEndpoint appends the MCP path to it, so
    /// changing the origin moves both values together.
    /// </summary>
    public const string DefaultCrmOrigin = "https://crm.lanverel.example";
    public const string DefaultCrmMcpEndpoint = DefaultCrmOrigin + "/mcp";
    public const string TogetherUrl = "https://lanverel.example/products/together";
    public const string ClientCycleUrl = "https://lanverel.example/client-cycle";

    /// <summary>
    /// The product ids below are the keys used by the bridges, by FindProduct and by
    /// SwarmLocalCompanionStatus, and lookups compare them case-insensitively. Only the hosted
    /// workspace descriptor sets IsCloudProduct to true.
    /// </summary>
    public static SwarmProductDescriptor Lanverel { get; } = new(
        Id: "lanverel",
        Name: "Lanverel",
        Tagline: "Your personal & business data hub",
        Summary:
            "Connect Gmail, Outlook, Microsoft 365, any work IMAP, Apple Messages, files, calendars, Matters, and local Whisper call notes on your computer — keeping work and personal separate.",
        SiteUrl: "https://lanverel.example/",
        DownloadUrl: "https://lanverel.example/download",
        IsCloudProduct: false);

    public static SwarmProductDescriptor LanverelCrm { get; } = new(
        Id: "lanverel-crm",
        Name: "Lanverel CRM",
        Tagline: "Clients, deals, tickets & AI helpers",
        Summary:
            "Run the client side of your business in one hosted workspace — contacts, deal pipelines, proposals, support tickets, custom tables, and AI helpers that don't use a paid seat.",
        SiteUrl: "https://lanverel.example/products/crm",
        DownloadUrl: "https://lanverel.example/crm/signup",
        IsCloudProduct: true);

    public static SwarmProductDescriptor LanverelCode { get; } = new(
        Id: "lanverel-code",
        Name: "Lanverel Code",
        Tagline: "Open-source multi-model coding workspace (MIT)",
        Summary:
            "Make models compete and review each other with /compare --judge, route around refusals, and build websites, apps, or portable CRM extensions.",
        SiteUrl: "https://lanverel.example/lanverel-code",
        DownloadUrl: "https://lanverel.example/lanverel-code#download",
        IsCloudProduct: false);

    public static SwarmProductDescriptor SwarmSpan { get; } = new(
        Id: "swarmspan",
        Name: "SwarmSpan",
        Tagline: "Mac & PC clipboard, LAN files & build bridge",
        Summary:
            "Share searchable clipboard history, stream SHA-256 verified files, and coordinate multi-machine builds across paired Macs and Windows PCs on your local network.",
        SiteUrl: "https://lanverel.example/swarmspan",
        DownloadUrl: "https://lanverel.example/swarmspan#download",
        IsCloudProduct: false);

    /// <summary>
    /// Static initializers run in declaration order, so this list must stay below the four
    /// descriptors; placed above them, it would capture nulls. Its order is the order in which
    /// FindProduct searches and callers enumerate.
    /// </summary>
    public static IReadOnlyList<SwarmProductDescriptor> All { get; } = new[]
    {
        Lanverel, LanverelCrm, LanverelCode, SwarmSpan,
    };

    /// <summary>
    /// Linear, case-insensitive search over All that returns the first match or null. For example,
    /// "Lanverel-CRM" finds the id "lanverel-crm". A null id matches nothing, because string.Equals
    /// with one null side returns false.
    /// </summary>
    public static SwarmProductDescriptor? FindProduct(string productId) =>
        All.FirstOrDefault(p =>
            string.Equals(p.Id, productId, StringComparison.OrdinalIgnoreCase));

    /// <summary>Bridges where the given product is either the source or the target.</summary>
    public static IReadOnlyList<SwarmProductBridge> BridgesFor(string productId) =>
        Bridges.Where(b =>
                string.Equals(b.SourceProductId, productId, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(b.TargetProductId, productId, StringComparison.OrdinalIgnoreCase))
            .ToArray();

    /// <summary>Approved cross-product handoffs.</summary>
    public static IReadOnlyList<SwarmProductBridge> Bridges { get; } = new[]
    {
        new SwarmProductBridge(
            SourceProductId: "lanverel",
            TargetProductId: "lanverel-crm",
            Capability: "One opted-in work account",
            WhatUsersSeeAndDo:
                "Read permitted CRM contacts, deals, briefings, and agenda on Today; log chosen emails, notes, contacts, or tickets with audit receipts; open CRM pages with a 1-minute signed-in link.",
            PrivacyBoundary:
                "Personal email accounts stay completely outside the connection. Nothing copies into CRM automatically in the background.",
            AvailabilityNote:
                "In Lanverel, open Accounts & connections (/crm/setup), pick one Work mailbox, and sign in to your CRM workspace."),

        new SwarmProductBridge(
            SourceProductId: "lanverel",
            TargetProductId: "lanverel-code",
            Capability: "Local MCP & Goal Inbox",
            WhatUsersSeeAndDo:
                "Give Lanverel Code read-only MCP access to your hub's emails, specs, and notes, connect to running Lanverel app control on 127.0.0.1, or message running Code goals from Lanverel's Agent inbox.",
            PrivacyBoundary:
                "External MCP defaults to read-only scopes for the pinned profile. Outbound sends or deletions require your approval in Lanverel.",
            AvailabilityNote:
                "Click Connect next to Lanverel Code on Lanverel's MCP Connectors page, or click Connect running Lanverel inside Lanverel Code Settings."),

        new SwarmProductBridge(
            SourceProductId: "lanverel-crm",
            TargetProductId: "lanverel-code",
            Capability: "OAuth 2.1 MCP & Extension SDK",
            WhatUsersSeeAndDo:
                "Sign Lanverel Code into your CRM workspace over OAuth 2.1 MCP to read permitted tickets/deals and record deliverable handbacks, or author portable JSON custom tables and actions with Extension SDK v1.",
            PrivacyBoundary:
                "Code acts as your user with at most your CRM role's access. Extensions never run raw SQL or cross tenant boundaries.",
            AvailabilityNote:
                "In Lanverel Code Settings → Connected apps, enter your workspace /mcp URL and click Sign in, or download the SDK from CRM /extensions."),

        new SwarmProductBridge(
            SourceProductId: "lanverel-code",
            TargetProductId: "swarmspan",
            Capability: "Multi-machine peer swarm",
            WhatUsersSeeAndDo:
                "Delegate Mac DMG notarization, Windows x64/ARM64 builds, native test runs, local Ollama tasks, and file handoffs across paired computers from Lanverel Code's Peers view.",
            PrivacyBoundary:
                "Each receiving computer enforces its own pairing trust, shared folders, and configured agent tools. No cloud account is used for LAN transfers.",
            AvailabilityNote:
                "Install SwarmSpan on your computers, pair them with a 4-digit code, keep the MCP/agent bridge enabled, and open Peers in Lanverel Code."),

        new SwarmProductBridge(
            SourceProductId: "lanverel",
            TargetProductId: "swarmspan",
            Capability: "Ambient desk & peer bridge",
            WhatUsersSeeAndDo:
                "Lanverel automatically discovers a local SwarmSpan bridge so the Assistant can move files, check paired device status, or transfer encrypted profile items to another computer you own.",
            PrivacyBoundary:
                "Clipboard and LAN transfers move directly between paired machines; disabled connectors stay off.",
            AvailabilityNote:
                "Install and pair SwarmSpan on your Mac and PC; Lanverel's built-in SwarmSpan connector finds it automatically."),
    };

    /// <summary>
    /// Probes this computer for supported SydeTor/Lanverel companions. An optional environment
    /// can substitute directories and process lookups for tests.
    /// </summary>
    public static SwarmLocalEcosystemSnapshot ProbeLocalEcosystem(SwarmLocalEnvironment? environment = null)
    {
        // A null environment means the real machine. Tests pass their own environment to redirect
        // every path and the process lookup.
        var env = environment ?? SwarmLocalEnvironment.FromCurrentProcess();

        // The three probes share no state and only read env, so their order does not affect the
        // result.
        var lanverel = ProbeLanverel(env);
        var code = ProbeLanverelCode(env);
        var swarmSpan = ProbeSwarmSpan(env);

        // The link flags come from the coding client's probe because they are read from its MCP
        // config, not from the hub or the bridge.
        return new SwarmLocalEcosystemSnapshot(
            lanverel,
            code.Companion,
            swarmSpan,
            code.LanverelMcpLinked,
            code.CrmMcpLinked);
    }

    /// <summary>
    /// A live app-control record is checked first, so a running instance reports Running and
    /// connected even when no install or data path is found.
    /// </summary>
    private static SwarmLocalCompanionStatus ProbeLanverel(SwarmLocalEnvironment env)
    {
        var live = ProbeLiveAppControl(env, "lanverel");
        if (live.Running)
        {
            // A profile id that is blank or missing has already been turned into null by
            // NullIfBlank and gives the generic sentence. A profile such as work gives "Running
            // profile 'work' and ready for local app connections."
            var profile = string.IsNullOrWhiteSpace(live.ProfileId)
                ? "Running on this computer and ready for local app connections."
                : $"Running profile '{live.ProfileId}' and ready for local app connections.";
            return new SwarmLocalCompanionStatus(
                "lanverel",
                IsInstalled: true,
                IsConnected: true,
                StatusLabel: "Running",
                Detail: profile,
                AppControlVersion: live.Version,
                ProfileId: live.ProfileId);
        }

        // When the app is not running, the probe falls back to install or data evidence. Neither
        // fallback status is connected, since only a live control record sets that.
        var installedOrData = HasLanverelInstallOrData(env);
        return installedOrData
            ? new SwarmLocalCompanionStatus(
                "lanverel",
                true,
                false,
                "Installed",
                "Open Lanverel to enable live local app control, or connect its stdio MCP server.")
            : new SwarmLocalCompanionStatus(
                "lanverel",
                false,
                false,
                "Not installed",
                "Install Lanverel to bring work & personal inboxes, files, and Whisper call notes together.");
    }

    private static (SwarmLocalCompanionStatus Companion, bool LanverelMcpLinked, bool CrmMcpLinked) ProbeLanverelCode(
        SwarmLocalEnvironment env)
    {
        // The config path is built even when the root does not exist; InspectMcpServerNamesSafe
        // then reports no links for a missing file.
        var swarmCodeRoot = ResolveSwarmCodeDataRoot(env);
        var mcpPath = Path.Combine(swarmCodeRoot, "mcp-servers.json");
        var (lanverelMcpLinked, crmMcpLinked) = InspectMcpServerNamesSafe(mcpPath);

        // Any one piece of evidence makes installed true. That can be the data root or config
        // file, a swarmcode command on the search path, the Windows executable in either of two
        // LocalAppData locations, or a macOS bundle under either name.
        var codeDataExists = Directory.Exists(swarmCodeRoot) || File.Exists(mcpPath);
        var installed =
            codeDataExists ||
            IsCommandOnPath(env, "swarmcode") ||
            (env.Platform == SwarmHostPlatform.Windows &&
                !string.IsNullOrWhiteSpace(env.LocalAppDataDirectory) &&
                (File.Exists(Path.Combine(env.LocalAppDataDirectory!, "Programs", "LanverelCode", "SwarmCode.App.exe")) ||
                    File.Exists(Path.Combine(env.LocalAppDataDirectory!, "LanverelCode", "SwarmCode.App.exe")))) ||
            (env.Platform == SwarmHostPlatform.MacOS &&
                (HasMacBundle(env, "Lanverel Code.app") || HasMacBundle(env, "SwarmCode.app")));
        // Either link flag can only be true when mcp-servers.json exists, and that already makes
        // installed true. Returning false flags here therefore drops nothing that was found.
        if (!installed)
        {
            return (
                new SwarmLocalCompanionStatus(
                    "lanverel-code",
                    IsInstalled: false,
                    IsConnected: false,
                    StatusLabel: "Not installed",
                    Detail:
                        "Install open-source Lanverel Code (MIT) for multi-model coding, /compare --judge, and refusal fallback."),
                LanverelMcpLinked: false,
                CrmMcpLinked: false);
        }

        // With both links found, parts is [Lanverel hub, CRM] and the detail reads "Connected to
        // Lanverel hub and CRM in mcp-servers.json."; with only the CRM link it reads "Connected
        // to CRM in mcp-servers.json."; with neither, IsConnected is false and the installed
        // wording is used.
        var parts = new List<string>(2);
        if (lanverelMcpLinked) parts.Add("Lanverel hub");
        if (crmMcpLinked) parts.Add("CRM");
        var connected = parts.Count > 0;
        var detail = connected
            ? "Connected to " + string.Join(" and ", parts) + " in mcp-servers.json."
            : "Installed on this computer. Connect Lanverel or Lanverel CRM in one click when needed.";

        return (
            new SwarmLocalCompanionStatus(
                "lanverel-code",
                IsInstalled: true,
                IsConnected: connected,
                StatusLabel: connected ? "Connected" : "Installed",
                Detail: detail),
            lanverelMcpLinked,
            crmMcpLinked);
    }

    private static SwarmLocalCompanionStatus ProbeSwarmSpan(SwarmLocalEnvironment env)
    {
        // The first candidate directory whose control-token.json holds a valid port and token wins
        // immediately. Directories are tried in the order ResolveSwarmSpanCandidateDirs returns
        // them.
        foreach (var dataDir in ResolveSwarmSpanCandidateDirs(env))
        {
            var tokenPath = Path.Combine(dataDir, "control-token.json");
            if (HasValidControlPortSafe(tokenPath))
            {
                return new SwarmLocalCompanionStatus(
                    "swarmspan",
                    IsInstalled: true,
                    IsConnected: true,
                    StatusLabel: "Bridge ready",
                    Detail: "Local SwarmSpan control & MCP bridge is configured on this computer.");
            }
        }

        // Without a usable token, an existing candidate directory or a platform executable or
        // bundle still counts as installed, though not connected. The candidate list is resolved
        // again here; it depends only on env, so both calls return the same directories.
        var installed =
            ResolveSwarmSpanCandidateDirs(env).Any(Directory.Exists) ||
            (env.Platform == SwarmHostPlatform.Windows &&
                !string.IsNullOrWhiteSpace(env.LocalAppDataDirectory) &&
                (File.Exists(Path.Combine(env.LocalAppDataDirectory!, "Programs", "SwarmSpan", "SwarmSpan.exe")) ||
                    File.Exists(Path.Combine(env.LocalAppDataDirectory!, "SwarmSpan", "SwarmSpan.exe")))) ||
            (env.Platform == SwarmHostPlatform.MacOS &&
                HasMacBundle(env, "SwarmSpan.app"));
        if (!installed)
        {
            return new SwarmLocalCompanionStatus(
                "swarmspan",
                IsInstalled: false,
                IsConnected: false,
                StatusLabel: "Not installed",
                Detail:
                    "Install SwarmSpan to share clipboards, LAN files, and multi-machine builds across Mac and PC.");
        }

        // Reached only when install evidence exists but no candidate directory had a valid control
        // token.
        return new SwarmLocalCompanionStatus(
            "swarmspan",
            IsInstalled: true,
            IsConnected: false,
            StatusLabel: "Installed",
            Detail:
                "Start SwarmSpan and enable its local MCP bridge to delegate cross-device files and builds.");
    }

    private static bool HasLanverelInstallOrData(SwarmLocalEnvironment env)
    {
        // An override directory that exists is enough on its own, with no check for profile files
        // inside it. An override that does not exist falls through to the normal checks.
        if (!string.IsNullOrWhiteSpace(env.LanverelDbDirectoryOverride) &&
            Directory.Exists(env.LanverelDbDirectoryOverride))
        {
            return true;
        }

        // Candidate data directories are LocalAppData on any platform and the Application Support
        // folder on macOS. On Linux the candidate is the XDG data directory, or home/.local/share
        // when XDG is unset.
        var dataDirs = new List<string>(3);
        if (!string.IsNullOrWhiteSpace(env.LocalAppDataDirectory))
        {
            dataDirs.Add(Path.Combine(env.LocalAppDataDirectory, "Lanverel"));
        }

        if (env.Platform == SwarmHostPlatform.MacOS && !string.IsNullOrWhiteSpace(env.HomeDirectory))
        {
            dataDirs.Add(Path.Combine(env.HomeDirectory, "Library", "Application Support", "Lanverel"));
        }

        if (env.Platform == SwarmHostPlatform.Linux)
        {
            var xdg = env.XdgDataDirectory
                ?? Path.Combine(env.HomeDirectory, ".local", "share");
            dataDirs.Add(Path.Combine(xdg, "Lanverel"));
        }

        // A data directory counts only when it holds profiles.json or a profiles folder, so an
        // empty folder with the product name is not enough.
        if (dataDirs.Any(dir =>
                File.Exists(Path.Combine(dir, "profiles.json")) ||
                Directory.Exists(Path.Combine(dir, "profiles"))))
        {
            return true;
        }

        // After the data directories come the executable checks: two Windows install locations,
        // then a macOS bundle. On Linux only the data directories count.
        if (env.Platform == SwarmHostPlatform.Windows && !string.IsNullOrWhiteSpace(env.LocalAppDataDirectory))
        {
            var localApp = env.LocalAppDataDirectory!;
            if (File.Exists(Path.Combine(localApp, "Programs", "Lanverel", "Lanverel.App.exe")) ||
                File.Exists(Path.Combine(localApp, "LanverelApp", "Lanverel.App.exe")))
            {
                return true;
            }
        }

        return env.Platform == SwarmHostPlatform.MacOS && HasMacBundle(env, "Lanverel.app");
    }

    /// <summary>
    /// Looks for &lt;appName&gt;.json in the app-control directories and accepts the first record
    /// whose process is still alive. It returns the trimmed profile and version, either of which
    /// may be null, or (false, null, null) when no candidate qualifies.
    /// </summary>
    private static (bool Running, string? ProfileId, string? Version) ProbeLiveAppControl(
        SwarmLocalEnvironment env,
        string appName)
    {
        var controlDirs = new List<string>(3);
        // An override replaces all the default directories rather than being added to them.
        if (!string.IsNullOrWhiteSpace(env.AppControlDirectoryOverride))
        {
            controlDirs.Add(env.AppControlDirectoryOverride);
        }
        else
        {
            if (!string.IsNullOrWhiteSpace(env.LocalAppDataDirectory))
            {
                controlDirs.Add(Path.Combine(env.LocalAppDataDirectory, "SydeTor", "app-control"));
            }

            if (env.Platform == SwarmHostPlatform.MacOS)
            {
                if (!string.IsNullOrWhiteSpace(env.HomeDirectory))
                {
                    controlDirs.Add(Path.Combine(
                        env.HomeDirectory, "Library", "Application Support", "SydeTor", "app-control"));
                }

                if (!string.IsNullOrWhiteSpace(env.DocumentsDirectory))
                {
                    controlDirs.Add(Path.Combine(env.DocumentsDirectory, "SydeTor", "app-control"));
                }
            }
        }

        // Tests can inject the process-start lookup; otherwise the real process table is queried.
        var getStart = env.GetProcessStartUtc ?? DefaultGetProcessStartUtc;
        // Duplicate directories are removed so the same file is not read twice. Paths compare
        // case-insensitively on Windows and exactly on other platforms.
        foreach (var controlDir in controlDirs.Distinct(
                     env.Platform == SwarmHostPlatform.Windows
                         ? StringComparer.OrdinalIgnoreCase
                         : StringComparer.Ordinal))
        {
            var path = Path.Combine(controlDir, appName + ".json");
            try
            {
                if (!File.Exists(path))
                {
                    continue;
                }

                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                // A processId that is missing, non-numeric, fractional, too large for an int, or
                // not positive makes the record unusable.
                if (!TryGetInt32CaseInsensitive(root, "processId", out var pid) || pid <= 0)
                {
                    continue;
                }

                // Null means there is no such process, it has exited, or its start time could not
                // be read, so the record is treated as stale.
                var startUtc = getStart(pid);
                if (startUtc is null)
                {
                    continue;
                }

                // Guards against a process id that now belongs to a different process: the
                // recorded start must lie within two seconds of the live start. For example,
                // recorded 12:00:00.5 and actual 12:00:01.9 differ by 1.4 s and pass, while an
                // actual start of 12:00:03 differs by 2.5 s and the file is skipped. When
                // processStartUtc is missing or unparsable, this check is skipped and a live pid
                // alone is accepted.
                if (TryGetStringCaseInsensitive(root, "processStartUtc", out var recorded) &&
                    DateTimeOffset.TryParse(recorded, out var recordedAt))
                {
                    var delta = startUtc.Value - recordedAt;
                    if (Math.Abs(delta.TotalSeconds) >= 2.0)
                    {
                        continue;
                    }
                }

                // Profile and version are optional. Absent, non-string or blank values become
                // null, and other values are trimmed.
                TryGetStringCaseInsensitive(root, "profile", out var profile);
                TryGetStringCaseInsensitive(root, "version", out var version);
                return (true, NullIfBlank(profile), NullIfBlank(version));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                // ignore — try the next candidate directory
            }
        }

        return (false, null, null);
    }

    /// <summary>
    /// Returns a path without checking that it exists. An override wins. Otherwise Windows uses
    /// LocalAppData (or home/AppData/Local), macOS uses Application Support, and every other
    /// platform uses the XDG data directory (or home/.local/share).
    /// </summary>
    private static string ResolveSwarmCodeDataRoot(SwarmLocalEnvironment env)
    {
        if (!string.IsNullOrWhiteSpace(env.SwarmCodeHomeOverride))
        {
            return env.SwarmCodeHomeOverride!;
        }

        return env.Platform switch
        {
            SwarmHostPlatform.Windows => Path.Combine(
                env.LocalAppDataDirectory ?? Path.Combine(env.HomeDirectory, "AppData", "Local"),
                "SwarmCode"),
            SwarmHostPlatform.MacOS => Path.Combine(
                env.HomeDirectory, "Library", "Application Support", "SwarmCode"),
            _ => Path.Combine(
                env.XdgDataDirectory ?? Path.Combine(env.HomeDirectory, ".local", "share"),
                "SwarmCode"),
        };
    }

    /// <summary>
    /// An override yields exactly one directory. Otherwise up to three are added, in this order:
    /// macOS Application Support, LocalAppData, then the Linux XDG location. The list can be empty
    /// when no base directories are set, and callers then rely on executable or bundle checks
    /// alone.
    /// </summary>
    private static IReadOnlyList<string> ResolveSwarmSpanCandidateDirs(SwarmLocalEnvironment env)
    {
        if (!string.IsNullOrWhiteSpace(env.SwarmSpanDataDirectoryOverride))
        {
            return new[] { env.SwarmSpanDataDirectoryOverride! };
        }

        var dirs = new List<string>(3);
        if (env.Platform == SwarmHostPlatform.MacOS && !string.IsNullOrWhiteSpace(env.HomeDirectory))
        {
            dirs.Add(Path.Combine(env.HomeDirectory, "Library", "Application Support", "SwarmSpan"));
        }

        if (!string.IsNullOrWhiteSpace(env.LocalAppDataDirectory))
        {
            dirs.Add(Path.Combine(env.LocalAppDataDirectory, "SwarmSpan"));
        }

        if (env.Platform == SwarmHostPlatform.Linux && !string.IsNullOrWhiteSpace(env.HomeDirectory))
        {
            dirs.Add(Path.Combine(
                env.XdgDataDirectory ?? Path.Combine(env.HomeDirectory, ".local", "share"),
                "SwarmSpan"));
        }

        return dirs;
    }

    /// <summary>
    /// Reads only server names and url values from mcp-servers.json. Any of these gives (false,
    /// false): a missing file, a root that is not an object, an absent or non-object mcpServers, or
    /// a read or parse failure.
    /// </summary>
    private static (bool LanverelMcpLinked, bool CrmMcpLinked) InspectMcpServerNamesSafe(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return (false, false);
            }

            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            if (doc.RootElement.ValueKind != JsonValueKind.Object ||
                !TryGetPropertyCaseInsensitive(doc.RootElement, "mcpServers", out var servers) ||
                servers.ValueKind != JsonValueKind.Object)
            {
                return (false, false);
            }

            var lanverel = false;
            var crm = false;
            // Names compare case-insensitively. An entry named lanverel sets the hub flag. An
            // entry named crm, swarmcrm or lanverel-crm sets the CRM flag. Both kinds skip the url
            // check. Any other entry sets the CRM flag only when its url contains the hosted host
            // suffix. Entries that repeat a flag change nothing.
            foreach (var entry in servers.EnumerateObject())
            {
                if (string.Equals(entry.Name, "lanverel", StringComparison.OrdinalIgnoreCase))
                {
                    lanverel = true;
                    continue;
                }

                if (string.Equals(entry.Name, "crm", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(entry.Name, "swarmcrm", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(entry.Name, "lanverel-crm", StringComparison.OrdinalIgnoreCase))
                {
                    crm = true;
                    continue;
                }

                // Hosted CRM entries use a different local name but target the same origin.
                if (entry.Value.ValueKind == JsonValueKind.Object &&
                    TryGetStringCaseInsensitive(entry.Value, "url", out var url) &&
                    url is not null &&
                    url.Contains(".crm.lanverel.example", StringComparison.OrdinalIgnoreCase))
                {
                    crm = true;
                }
            }

            return (lanverel, crm);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return (false, false);
        }
    }

    /// <summary>
    /// True only for a JSON object with an integer port from 1 to 65535 and a non-blank string
    /// token. For example, port 0, port 70000 or a token of spaces all return false, as does any
    /// read or parse failure.
    /// </summary>
    private static bool HasValidControlPortSafe(string tokenPath)
    {
        try
        {
            if (!File.Exists(tokenPath))
            {
                return false;
            }

            using var doc = JsonDocument.Parse(File.ReadAllText(tokenPath));
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            return TryGetInt32CaseInsensitive(root, "port", out var port) && port is >= 1 and <= 65_535 &&
                   TryGetStringCaseInsensitive(root, "token", out var token) &&
                   !string.IsNullOrWhiteSpace(token);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Blank entries in MacApplicationDirectories are skipped. A bundle is a directory, so
    /// existence is checked with Directory.Exists.
    /// </summary>
    private static bool HasMacBundle(SwarmLocalEnvironment env, string bundleName) =>
        env.MacApplicationDirectories.Any(dir =>
            !string.IsNullOrWhiteSpace(dir) && Directory.Exists(Path.Combine(dir, bundleName)));

    /// <summary>
    /// On Windows, each extension from ExecutableExtensions is tried, or the default list when it
    /// is unset, with .ps1 added at the end. Other platforms try only the bare name. Example: with
    /// a search path of two directories and no extension list, swarmcode.COM, .EXE, .BAT, .CMD and
    /// .ps1 are tried in the first directory, then the same five in the second.
    /// </summary>
    private static bool IsCommandOnPath(SwarmLocalEnvironment env, string commandName)
    {
        if (string.IsNullOrWhiteSpace(env.SearchPath))
        {
            return false;
        }

        var extensions = env.Platform == SwarmHostPlatform.Windows
            ? (env.ExecutableExtensions ?? ".COM;.EXE;.BAT;.CMD")
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Concat(new[] { ".ps1" })
                .ToArray()
            : new[] { string.Empty };

        // Empty path segments are dropped and each one is trimmed. A segment that makes the path
        // calls throw ArgumentException is skipped, and the search goes on to the next one.
        foreach (var dir in env.SearchPath.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            foreach (var ext in extensions)
            {
                try
                {
                    if (File.Exists(Path.Combine(dir.Trim(), commandName + ext)))
                    {
                        return true;
                    }
                }
                catch (ArgumentException) { /* bad path segment — try the next one */ }
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the start time with a zero offset so it compares directly with the recorded value.
    /// An unknown pid, an exited process, or a start time the OS will not expose all give null.
    /// </summary>
    private static DateTimeOffset? DefaultGetProcessStartUtc(int processId)
    {
        try
        {
            using var proc = Process.GetProcessById(processId);
            return proc.HasExited ? null : new DateTimeOffset(proc.StartTime.ToUniversalTime(), TimeSpan.Zero);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or
                                       System.ComponentModel.Win32Exception or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Linear scan that returns the first property whose name matches, ignoring case. With
    /// duplicate keys such as Port and port, the earlier one wins. EnumerateObject throws for
    /// non-object elements, so every caller checks ValueKind before calling this.
    /// </summary>
    private static bool TryGetPropertyCaseInsensitive(JsonElement obj, string name, out JsonElement value)
    {
        foreach (var prop in obj.EnumerateObject())
        {
            if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = prop.Value;
                return true;
            }
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Succeeds only for a JSON string; a number, a boolean or null under the name returns false
    /// and sets value to null.
    /// </summary>
    private static bool TryGetStringCaseInsensitive(JsonElement obj, string name, out string? value)
    {
        if (TryGetPropertyCaseInsensitive(obj, name, out var prop) && prop.ValueKind == JsonValueKind.String)
        {
            value = prop.GetString();
            return true;
        }

        value = null;
        return false;
    }

    /// <summary>
    /// Fails for non-numbers and for numbers that do not fit an int or have a fraction, such as 3.5
    /// or 4000000000, and leaves value at 0 in that case.
    /// </summary>
    private static bool TryGetInt32CaseInsensitive(JsonElement obj, string name, out int value)
    {
        if (TryGetPropertyCaseInsensitive(obj, name, out var prop) &&
            prop.ValueKind == JsonValueKind.Number &&
            prop.TryGetInt32(out value))
        {
            return true;
        }

        value = 0;
        return false;
    }

    /// <summary>
    /// Turns blank strings into null and trims everything else, so " v2 " becomes "v2".
    /// </summary>
    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value!.Trim();
}
