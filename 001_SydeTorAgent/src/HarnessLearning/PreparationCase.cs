namespace SydeTor.HarnessLearning;

/// <summary>One measured preparation case.</summary>
public sealed record PreparationCase(string Source, string[] Fields, IReadOnlyDictionary<string, string?> Expected);
