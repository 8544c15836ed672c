using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SydeTor.Abstractions.Security;
using SydeTor.Agent.InstructionChat;

namespace SydeTor.Agent.Interactions;

/// <summary>Canonicalizes form completions so public JSON and internal in-process values cannot drift.</summary>
public static class InteractionCompletionCanonicalizer
{
    /// <summary>The one canonical marker used when ordinary completion text cannot be replayed safely.</summary>
    public const string SensitiveMessageMarker = "[sensitive response omitted]";

    /// <summary>Canonicalizes an in-process completion. Tool output may be bounded but is not treated as an attacker public payload.</summary>
    public static InteractionRequestCompletion Canonicalize(
        InteractionRequestCompletion completion,
        IReadOnlyList<InteractionFormField>? fields = null)
        => CanonicalizeCore(completion, fields, trustFingerprint: true, validatePublicShape: false);

    /// <summary>Canonicalizes a public REST/JSON completion. Clients cannot supply a delivery fingerprint.</summary>
    public static InteractionRequestCompletion CanonicalizePublic(
        InteractionRequestCompletion completion,
        IReadOnlyList<InteractionFormField>? fields = null)
        => CanonicalizeCore(completion, fields, trustFingerprint: false, validatePublicShape: true);

    /// <summary>Bounds and fingerprints a completion and drops sensitive values from what is kept.</summary>
    private static InteractionRequestCompletion CanonicalizeCore(
        InteractionRequestCompletion completion,
        IReadOnlyList<InteractionFormField>? fields,
        bool trustFingerprint,
        bool validatePublicShape)
    {
        ArgumentNullException.ThrowIfNull(completion);
        ArgumentException.ThrowIfNullOrWhiteSpace(completion.Actor);
        fields ??= [];
        if (validatePublicShape && completion.Values.Count > 20)
        {
            throw new ArgumentException("An interaction completion may contain at most 20 values.", nameof(completion));
        }
        var actor = Bound(completion.Actor, 200)!;
        var choice = Bound(completion.ChoiceId, 160);
        var originalMessage = Bound(completion.Message, 16_000);
        var bounded = completion.Values
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .ToDictionary(
                kv => Bound(kv.Key, 200) ?? string.Empty,
                kv => Bound(kv.Value, 16_000) ?? string.Empty,
                StringComparer.Ordinal);
        var fingerprint = trustFingerprint && !string.IsNullOrWhiteSpace(completion.DeliveryFingerprint)
            ? completion.DeliveryFingerprint.Trim().ToLowerInvariant()
            : Fingerprint(completion.Kind, actor, choice, originalMessage, bounded);

        var sensitiveValues = bounded
            .Where(kv => IsSensitiveValue(kv.Key, kv.Value, fields))
            .Select(kv => kv.Value)
            .Where(value => !string.IsNullOrEmpty(value))
            .ToArray();
        var values = bounded
            .Where(kv => !IsSensitiveValue(kv.Key, kv.Value, fields))
            .ToDictionary(kv => kv.Key, kv => Bound(kv.Value, 4_000) ?? string.Empty, StringComparer.Ordinal);
        var message = ContainsSensitiveText(originalMessage)
            || sensitiveValues.Any(value => originalMessage?.Contains(value, StringComparison.Ordinal) == true)
            ? SensitiveMessageMarker
            : Bound(originalMessage, 2_000);
        return completion with
        {
            Actor = actor,
            ChoiceId = choice,
            Values = values,
            Message = message,
            DeliveryFingerprint = fingerprint,
        };
    }

    /// <summary>Returns true only when two durable completions contain the same accepted answer.</summary>
    public static bool Equivalent(InteractionRequestCompletion? left, InteractionRequestCompletion right)
        => left is not null &&
           left.Kind == right.Kind &&
           string.Equals(left.Actor, right.Actor, StringComparison.Ordinal) &&
           string.Equals(left.ChoiceId, right.ChoiceId, StringComparison.Ordinal) &&
           string.Equals(left.Message, right.Message, StringComparison.Ordinal) &&
           string.Equals(left.DeliveryFingerprint, right.DeliveryFingerprint, StringComparison.Ordinal) &&
           left.Values.OrderBy(kv => kv.Key).SequenceEqual(right.Values.OrderBy(kv => kv.Key));

    /// <summary>A value is caught when its label is secret-named or its own bytes match credential detection.</summary>
    private static bool IsSensitiveValue(
        string name,
        string value,
        IReadOnlyList<InteractionFormField> fields)
        => IsSensitiveField(name, fields) || CredentialPatterns.Describe(value) is not null;

    /// <summary>Sensitive when any field already marks it as a secret, or its NAME is an unmistakable secret term.</summary>
    public static bool IsSensitiveField(string name, IReadOnlyList<InteractionFormField> fields)
    {
        var field = fields.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        return field?.IsSecret == true || ContainsSensitiveLabel($"{name} {field?.Label} {field?.Kind}");
    }

    /// <summary>True for secret-named terms OR card-shaped digit runs (an unnamed value is still a credential).</summary>
    public static bool ContainsSensitiveText(string? text)
        => !string.IsNullOrWhiteSpace(text)
            && (ContainsSensitiveLabel(text!)
                || Regex.IsMatch(text!, @"\b(?:\d[ -]*?){13,19}\b", RegexOptions.CultureInvariant));

    /// <summary>"pin" is word-anchored so an ordinary word containing it does not match.</summary>
    private static bool ContainsSensitiveLabel(string text)
        => Regex.IsMatch(
            text,
            @"password|passphrase|secret|credential|api[-_ ]?key|access[-_ ]?token|bearer|cvv|card number|\bpin\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Binds the completion to its kind, actor, choice and exact values.</summary>
    private static string Fingerprint(
        InteractionResolutionKind kind,
        string actor,
        string? choice,
        string? message,
        IReadOnlyDictionary<string, string> values)
    {
        var canonical = JsonSerializer.Serialize(
            new { kind, actor, choice, message, values });
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();
    }

    /// <summary>Trims to the storage bound; blank input is no input.</summary>
    public static string? Bound(string? value, int max)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        value = value.Trim();
        return value.Length <= max ? value : value[..max];
    }
}
