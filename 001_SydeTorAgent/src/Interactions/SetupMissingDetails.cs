using System.Security.Cryptography;
using System.Text;
using SydeTor.Abstractions.Security;

namespace SydeTor.Agent.Interactions;

/// <summary>
/// A structured, best-effort collection of the details a setup process is missing: one batched modal with
/// inferred values pre-filled, but never inferring anything that grants authority or exposes a credential.
/// </summary>
/// <remarks>
/// The shape is kept deliberately minimal: at most <see cref="MaximumFields"/> asked and inferred entries
/// combined in one interaction. It produces an ordinary blocking <see cref="InteractionRequestKind.Clarification"/>.
/// </remarks>
public sealed record SetupMissingDetails
{
    /// <summary>The most combined asked and inferred entries in one modal.</summary>
    public const int MaximumFields = 20;

    /// <summary>Names that NEVER ride this path, asked or inferred: changing one is an owner authority decision
    /// (exact review mode, permission grants, sender accounts, recipient scope, spend limits), and ticking a box
    /// on someone else's behalf of one would be inference laundering into authority. Case-insensitive exact match.</summary>
    public static IReadOnlySet<string> NeverInferable { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        // Review/execution mode: a process that starts real work may not turn the dial for itself.
        "mode", "reviewMode", "autonomousMode", "autonomy", "executionMode", "dispatchMode",
        // Permission and authority grants.
        "permission", "permissions", "permissionGrant", "grant", "authority", "authorization", "approvalRequired",
        // Who something is sent as, and to whom.
        "senderAccount", "sender", "fromAccount", "fromAddress", "sendAs", "recipientScope", "audienceScope",
        // Money ceilings.
        "spendLimit", "spend", "budget", "dailyBudget", "costLimit", "maximumCost",
    };

    /// <summary>Field kinds that likewise stay out of the modal even under an unusual name: asking "which
    /// sender account" or "what spend ceiling" is as good as inferring one, and neither is inferable either.</summary>
    public static IReadOnlySet<string> NeverInferableKinds { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "mode", "permission", "grant", "authority", "sender-account", "recipient-scope", "spend-limit", "budget",
    };

    /// <summary>Authority and spend vocabulary matched as WORD TOKENS, not substrings: "authorization" and
    /// "permissions" belong to this family while "authored", "modes" and "mission" stay askable. Plural forms
    /// are enumerated explicitly.</summary>
    private static readonly HashSet<string> AuthorityWords = new(StringComparer.Ordinal)
    {
        "mode", "autonomous", "autonomy", "autonomously", "permission", "permissions", "grant", "grants",
        "authority", "authorization", "authorize", "approval", "approve", "sender", "sendas", "spend",
        "spending", "budget",
    };

    /// <summary>The process naming the request, 1-200 characters.</summary>
    public required string Process { get; init; }

    /// <summary>What is being set up and why these details are needed, rendered as the modal's prompt, 1-1000.</summary>
    public required string Summary { get; init; }

    /// <summary>The fields the owner decides now, each a typed <see cref="InteractionFormField"/>.</summary>
    public IReadOnlyList<InteractionFormField> Fields { get; init; } = [];

    /// <summary>Inferred, non-credential values shown pre-filled and replaceable, never submitted by return.</summary>
    public IReadOnlyList<SetupInferredDetail> Inferred { get; init; } = [];

    /// <summary>True when the name or kind is an authority field that must fail closed rather than ask:
    /// named mode, permission, sender, recipient scope or spend.</summary>
    public static bool IsAuthorityField(string? name, string? kind = null)
    {
        if (!string.IsNullOrWhiteSpace(kind) && NeverInferableKinds.Contains(kind.Trim()))
        {
            return true;
        }
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }
        if (NeverInferable.Contains(name.Trim()))
        {
            return true;
        }
        // Word tokens, because a substring match would also catch ordinary words.
        var words = Words(name);
        return words.Any(AuthorityWords.Contains)
            || Pair("recipient", "scope") || Pair("recipients", "scope") || Pair("audience", "scope")
            || Pair("from", "account") || Pair("from", "address") || Pair("send", "limit") || Pair("daily", "limit")
            || Pair("cost", "limit") || Pair("maximum", "cost");

        bool Pair(string a, string b) => words.Contains(a) && words.Contains(b);
    }

    /// <summary>CamelCase and snake/kebab/dot-separated identifiers split into lower-case word tokens.</summary>
    private static HashSet<string> Words(string name)
    {
        var words = new HashSet<string>(StringComparer.Ordinal);
        var current = new StringBuilder();
        void Flush()
        {
            if (current.Length > 0)
            {
                words.Add(current.ToString().ToLowerInvariant());
                current.Clear();
            }
        }

        var value = name.Trim();
        for (var i = 0; i < value.Length; i++)
        {
            var ch = value[i];
            if (!char.IsLetterOrDigit(ch))
            {
                Flush();
                continue;
            }
            // A capital starts a word unless it continues an acronym ("userID" is two words).
            if (char.IsUpper(ch) && current.Length > 0
                && (char.IsLower(value[i - 1]) || i + 1 < value.Length && char.IsLower(value[i + 1])))
            {
                Flush();
            }
            current.Append(ch);
        }
        Flush();
        return words;
    }

    /// <summary>Validates the bounds, refuses authority fields and inferred credentials as typed argument errors.</summary>
    public void Validate()
    {
        Require(Process, nameof(Process), 200);
        Require(Summary, nameof(Summary), 1000);
        ArgumentNullException.ThrowIfNull(Fields);
        ArgumentNullException.ThrowIfNull(Inferred);
        if (Fields.Count == 0)
        {
            throw new ArgumentException(
                "A setup request must ask for at least one missing detail; proceed without asking when nothing is missing.");
        }
        if (Fields.Count + Inferred.Count > MaximumFields)
        {
            throw new ArgumentException(
                $"A setup request is limited to {MaximumFields} asked and inferred details combined; batch fewer.");
        }
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in Fields)
        {
            ArgumentNullException.ThrowIfNull(field);
            Require(field.Name, "field name", 100);
            Require(field.Label, "field label", 200);
            if (!seen.Add(field.Name.Trim()))
            {
                throw new ArgumentException($"Field '{field.Name}' is asked more than once.");
            }
            RefuseAuthority(field.Name, field.Kind);
            if (field.Choices is { } choices)
            {
                if (choices.Count is 0 or > MaximumFields)
                {
                    throw new ArgumentException(
                        $"Field '{field.Name}' must offer 1-{MaximumFields} choices when it offers any.");
                }
                if (choices.Select(c => c.Id).Distinct(StringComparer.Ordinal).Count() != choices.Count)
                {
                    throw new ArgumentException($"Field '{field.Name}' repeats a choice id.");
                }
                if (field.Default is not null && choices.All(c => c.Id != field.Default))
                {
                    throw new ArgumentException(
                        $"Field '{field.Name}' defaults to a value that is not one of its choices.");
                }
            }
            if (field.IsSecret && field.Default is not null)
            {
                throw new ArgumentException($"Secret field '{field.Name}' cannot carry a default value.");
            }
            if (field.Default is not null && CredentialPatterns.Describe(field.Default) is not null)
            {
                throw new ArgumentException(
                    $"Field '{field.Name}' default looks like a credential and is never pre-filled.");
            }
        }

        foreach (var inferred in Inferred)
        {
            ArgumentNullException.ThrowIfNull(inferred);
            Require(inferred.Name, "inferred name", 100);
            Require(inferred.Value, $"inferred value for '{inferred.Name}'", 1000);
            if (!seen.Add(inferred.Name.Trim()))
            {
                throw new ArgumentException($"'{inferred.Name}' is both asked and inferred, or inferred twice.");
            }
            RefuseAuthority(inferred.Name, kind: null);
            if (InteractionCompletionCanonicalizer.ContainsSensitiveText(inferred.Name)
                || InteractionCompletionCanonicalizer.ContainsSensitiveText(inferred.Label)
                || CredentialPatterns.Describe(inferred.Value) is not null)
            {
                throw new ArgumentException(
                    $"Inferred '{inferred.Name}' is credential material; credentials are never inferred or echoed.");
            }
        }
    }

    /// <summary>Returns the ordinary blocking clarification request the process submits; no other kind, no authority widening.</summary>
    public InteractionRequestCreate ToInteractionRequest(
        string partitionKey,
        string callerRequestId,
        string ownerKind,
        string ownerId,
        string? title = null,
        string? threadId = null,
        Guid? turnId = null,
        string? objectiveId = null,
        string? agentId = null,
        DateTimeOffset? expiresUtc = null)
    {
        Validate();
        // Inferred values join the form pre-filled and replaceable, never choosable and never applied by default.
        var fields = Fields.Concat(Inferred.Select(i => new InteractionFormField(
                i.Name.Trim(),
                string.IsNullOrWhiteSpace(i.Label) ? i.Name.Trim() : i.Label.Trim(),
                "text",
                false,
                "Filled from context; change it if it is wrong.")
            { Default = i.Value.Trim() })).ToArray();
        return new InteractionRequestCreate
        {
            PartitionKey = partitionKey,
            CallerRequestId = callerRequestId,
            Kind = InteractionRequestKind.Clarification,
            IsBlocking = true,
            Title = string.IsNullOrWhiteSpace(title) ? "A few details to finish setting this up" : title.Trim(),
            Prompt = Prompt(),
            ThreadId = threadId,
            TurnId = turnId,
            ObjectiveId = objectiveId,
            AgentId = agentId,
            OwnerKind = ownerKind,
            OwnerId = ownerId,
            FormFields = fields,
            ExpiresUtc = expiresUtc,
        };
    }

    /// <summary>The modal prompt: the owner's summary plus the readable inferred values, bounded to 4000 characters.</summary>
    public string Prompt()
    {
        var builder = new StringBuilder(Summary.Trim());
        if (Inferred.Count > 0)
        {
            builder.AppendLine().AppendLine().AppendLine("I filled these from what I already know; change any that are wrong:");
            foreach (var inferred in Inferred)
            {
                builder.Append("- ")
                    .Append(string.IsNullOrWhiteSpace(inferred.Label) ? inferred.Name.Trim() : inferred.Label.Trim())
                    .Append(": ")
                    .AppendLine(inferred.Value.Trim());
            }
        }
        var text = builder.ToString().TrimEnd();
        return text.Length <= 4000
            ? text
            : text[..4000];
    }

    private static void RefuseAuthority(string name, string? kind)
    {
        if (IsAuthorityField(name, kind))
        {
            throw new ArgumentException(
                $"'{name}' is an authority setting (mode, permission, sender, recipient scope or spend). It is never asked or inferred here; the owner sets it explicitly.");
        }
    }

    private static void Require(string? value, string name, int max)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException($"{name} is required.");
        }
        if (value.Trim().Length > max)
        {
            throw new ArgumentException($"{name} is limited to {max} characters.");
        }
    }
}

/// <summary>One pre-filled, replaceable detail inferred from context, never submitted by return.</summary>
/// <param name="Label">The label shown in the modal; the name is shown when it is blank.</param>
/// <param name="Value">The pre-filled value the owner may keep or replace, 1-1000 characters.</param>
public sealed record SetupInferredDetail(string Name, string Value, string? Label = null);
