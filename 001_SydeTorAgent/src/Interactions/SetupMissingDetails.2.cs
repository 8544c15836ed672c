using SydeTor.Abstractions.Security;

namespace SydeTor.Agent.Interactions;

/// <summary>
/// Where an agent stops guessing and asks: one blocking card that batches
/// everything still missing, with the details the agent did infer pre-filled
/// for the owner to confirm.
///
/// Two limits hold:
/// <list type="bullet">
/// <item>No credential is accepted as an inferred value or a default; secret
/// fields never carry a default.</item>
/// <item>Authority is never inferred and never batched here: mode, permission,
/// sender, recipient scope and spend are left for the owner to set explicitly.</item>
/// </list>
/// </summary>
public sealed record SetupMissingDetails
{
    /// <summary>The most asked and inferred details one card may carry.</summary>
    public const int MaximumFields = 20;

    /// <summary>Field names that only the owner may supply; they are never asked or inferred here.</summary>
    public static IReadOnlySet<string> NeverInferable { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "mode", "reviewMode", "autonomousMode", "autonomy", "executionMode", "dispatchMode",
        "permission", "permissions", "permissionGrant", "grant", "authority", "authorization", "approvalRequired",
        "senderAccount", "sender", "fromAccount", "fromAddress", "sendAs",
        "recipientScope", "audienceScope",
        "spendLimit", "spend", "budget", "dailyBudget", "costLimit", "maximumCost",
    };

    /// <summary>Field kinds that name an authority setting.</summary>
    public static IReadOnlySet<string> NeverInferableKinds { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "mode", "permission", "grant", "authority", "sender-account", "recipient-scope", "spend-limit", "budget",
    };

    private static readonly HashSet<string> AuthorityWords =
    [
        "mode", "autonomous", "autonomy", "autonomously", "permission", "permissions", "grant", "grants",
        "authority", "authorization", "authorize", "approval", "approve", "sender", "sendas", "spend", "spending", "budget",
    ];

    /// <summary>
    /// True when a field may name an authority-bearing setting. Matches whole
    /// words, not substrings, so 'gateway' or 'modeling' pass while 'mode' and
    /// 'dailySpendLimit' do not.
    /// </summary>
    public static bool IsAuthorityField(string name, string? kind = null)
    {
        if (!string.IsNullOrWhiteSpace(kind) && NeverInferableKinds.Contains(kind.Trim())) return true;
        if (string.IsNullOrWhiteSpace(name)) return false;
        if (NeverInferable.Contains(name.Trim())) return true;
        var words = Words(name);
        bool Pair(string a, string b) => words.Contains(a) && words.Contains(b);
        return words.Any(AuthorityWords.Contains)
            || Pair("recipient", "scope") || Pair("recipients", "scope") || Pair("audience", "scope")
            || Pair("from", "account") || Pair("from", "address")
            || Pair("cost", "limit") || Pair("maximum", "cost") || Pair("send", "limit") || Pair("daily", "limit");
    }

    public required string Process { get; init; }
    public required string Summary { get; init; }

    /// <summary>Details the agent could not infer. Each becomes one input on the card.</summary>
    public IReadOnlyList<InteractionFormField> Fields { get; init; } = [];

    /// <summary>Details the agent did infer, pre-filled on the card for the owner to confirm or change.</summary>
    public IReadOnlyList<SetupInferredDetail> Inferred { get; init; } = [];

    /// <summary>Fail closed before anything is persisted.</summary>
    public void Validate()
    {
        Require(Process, nameof(Process), 200);
        Require(Summary, nameof(Summary), 1000);
        ArgumentNullException.ThrowIfNull(Fields);
        ArgumentNullException.ThrowIfNull(Inferred);
        if (Fields.Count == 0)
            throw new ArgumentException("A setup request must ask for at least one missing detail; proceed without asking when nothing is missing.");
        if (Fields.Count + Inferred.Count > MaximumFields)
            throw new ArgumentException($"A setup request is limited to {MaximumFields} asked and inferred details combined; batch fewer.");

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in Fields)
        {
            ArgumentNullException.ThrowIfNull(field);
            Require(field.Name, "field name", 100);
            Require(field.Label, "field label", 200);
            if (!seen.Add(field.Name.Trim())) throw new ArgumentException($"Field '{field.Name}' is asked more than once.");
            RefuseAuthority(field.Name, field.Kind);
            if (field.Choices is { } choices)
            {
                if (choices.Count == 0 || choices.Count > MaximumFields)
                    throw new ArgumentException($"Field '{field.Name}' must offer 1-{MaximumFields} choices when it offers any.");
                if (choices.Select(c => c.Id).Distinct(StringComparer.Ordinal).Count() != choices.Count)
                    throw new ArgumentException($"Field '{field.Name}' repeats a choice id.");
                if (field.Default is not null && choices.All(c => c.Id != field.Default))
                    throw new ArgumentException($"Field '{field.Name}' defaults to a value that is not one of its choices.");
            }
            if (field.IsSecret && field.Default is not null)
                throw new ArgumentException($"Secret field '{field.Name}' cannot carry a default value.");
            if (field.Default is not null && CredentialPatterns.Describe(field.Default) is not null)
                throw new ArgumentException($"Field '{field.Name}' default looks like a credential and is never pre-filled.");
        }

        foreach (var inferred in Inferred)
        {
            ArgumentNullException.ThrowIfNull(inferred);
            Require(inferred.Name, "inferred name", 100);
            Require(inferred.Value, $"inferred value for '{inferred.Name}'", 1000);
            if (!seen.Add(inferred.Name.Trim()))
                throw new ArgumentException($"'{inferred.Name}' is both asked and inferred, or inferred twice.");
            RefuseAuthority(inferred.Name, null);
            if (InteractionCompletionCanonicalizer.ContainsSensitiveText(inferred.Name)
                || InteractionCompletionCanonicalizer.ContainsSensitiveText(inferred.Label)
                || CredentialPatterns.Describe(inferred.Value) is not null)
                throw new ArgumentException($"Inferred '{inferred.Name}' is credential material; credentials are never inferred or echoed.");
        }
    }

    /// <summary>
    /// The blocking card for this wave: the details the agent could not infer
    /// as fields, everything it did infer pre-filled as editable answers.
    /// </summary>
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
        // Inferred details ride along as ordinary fields with their own label,
        // so the card and every answer query treat the whole wave uniformly.
        var fields = Fields.Concat(Inferred.Select(i => new InteractionFormField(
            i.Name.Trim(),
            string.IsNullOrWhiteSpace(i.Label) ? i.Name.Trim() : i.Label.Trim(),
            "text",
            false,
            "Filled from context; change it if it is wrong.") { Default = i.Value.Trim() })).ToArray();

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

    /// <summary>The card's prose: what is being set up, then the inferred values,
    /// bounded to 4000 characters.</summary>
    public string Prompt()
    {
        var text = new System.Text.StringBuilder(Summary.Trim());
        if (Inferred.Count > 0)
        {
            text.AppendLine().AppendLine().AppendLine("I filled these from what I already know; change any that are wrong:");
            foreach (var inferred in Inferred)
                text.Append("- ").Append(string.IsNullOrWhiteSpace(inferred.Label) ? inferred.Name.Trim() : inferred.Label.Trim())
                    .Append(": ").AppendLine(inferred.Value.Trim());
        }
        var bounded = text.ToString().TrimEnd();
        return bounded.Length <= 4000 ? bounded : bounded[..4000];
    }

    private static void RefuseAuthority(string name, string? kind)
    {
        if (IsAuthorityField(name, kind)) throw new ArgumentException(
            $"'{name}' is an authority setting (mode, permission, sender, recipient scope or spend). " +
            "It is never asked or inferred here; the owner sets it explicitly.");
    }

    private static void Require(string value, string name, int max)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException($"{name} is required.");
        if (value.Trim().Length > max) throw new ArgumentException($"{name} is limited to {max} characters.");
    }

    private static HashSet<string> Words(string name)
    {
        var words = new HashSet<string>(StringComparer.Ordinal);
        var current = new System.Text.StringBuilder();
        void Flush()
        {
            if (current.Length > 0) { words.Add(current.ToString().ToLowerInvariant()); current.Clear(); }
        }

        var value = name.Trim();
        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            if (!char.IsLetterOrDigit(c)) { Flush(); continue; }
            // Split camelCase: a new word starts at an uppercase letter that
            // either follows a lowercase letter (senderAccount -> sender,
            // Account), or ends an acronym run when a lowercase letter follows
            // (DAILYBudget -> DAILY, Budget).
            if (char.IsUpper(c) && current.Length > 0
                && (char.IsLower(value[i - 1]) || (i + 1 < value.Length && char.IsLower(value[i + 1]))))
                Flush();
            current.Append(c);
        }
        Flush();
        return words;
    }
}
