using SydeTor.Vibes.Models;

namespace SydeTor.Vibes.Builder;

/// <summary>Maps the plain words builders and blueprints use onto the definition's types.</summary>
public static class VibeBlueprintMapper
{
    /// <summary>
    /// The operator for a word such as <c>gte</c>, <c>not_equals</c> or <c>is_empty</c> (also a member
    /// name such as <c>GreaterThan</c>); anything unknown is <see cref="VibeFilterOp.Equals"/>.
    /// </summary>
    public static VibeFilterOp ParseFilterOp(string? op) => (op ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "equals" or "eq" or "=" or "is" => VibeFilterOp.Equals,
        "not_equals" or "ne" or "!=" or "is_not" => VibeFilterOp.NotEquals,
        "contains" => VibeFilterOp.Contains,
        "gt" or ">" or "after" => VibeFilterOp.GreaterThan,
        "lt" or "<" or "before" => VibeFilterOp.LessThan,
        "gte" or ">=" or "on_or_after" => VibeFilterOp.GreaterOrEqual,
        "lte" or "<=" or "on_or_before" => VibeFilterOp.LessOrEqual,
        "is_empty" => VibeFilterOp.IsEmpty,
        "is_not_empty" => VibeFilterOp.IsNotEmpty,
        "is_true" => VibeFilterOp.IsTrue,
        "is_false" => VibeFilterOp.IsFalse,
        var other => Enum.TryParse<VibeFilterOp>(other, ignoreCase: true, out var parsed) ? parsed : VibeFilterOp.Equals,
    };
}
