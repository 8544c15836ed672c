namespace SydeTor.Abstractions.LlmRouting;

/// <summary>Pure, reusable task filters derived from invocation shape (not agent identity).</summary>
public static class ModelScoutFunctionRequirements
{
	public static bool RequiresToolUse(string? functionType) =>
		Has(functionType, "agent-chat", "agent-loop", "coding-assistant");

	public static bool RequiresVision(string? functionType) =>
		Has(functionType, "vision", "visual-analysis", "captcha-solving", "image-embedding");

	/// <summary>
	/// Functions whose public contract depends on one fixed JSON shape. A permissive model may be
	/// evaluated if it passes, but one observed refusing that contract is not selectable.
	/// </summary>
	public static bool UsesStableStructuredOutput(string? functionType) =>
		Has(functionType, "agent-instruction-chat", "vibe-builder", "chat-segmentation",
			"spam-detection", "classification", "document-processing");

	private static bool Has(string? functionType, params string[] names)
	{
		foreach (var name in names)
		{
			if (string.Equals(functionType, name, System.StringComparison.OrdinalIgnoreCase)) return true;
		}
		return false;
	}
}
