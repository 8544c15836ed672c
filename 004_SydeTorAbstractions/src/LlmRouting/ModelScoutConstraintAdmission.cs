namespace SydeTor.Abstractions.LlmRouting
{
	/// <summary>Non-authoritative advisory about a model's historical answer shape.</summary>
	/// <param name="FunctionType">Reusable function-qualification axis.</param>
	/// <param name="Provider">Provider observed by the admission event.</param>
	/// <param name="Model">Model observed by the admission event.</param>
	/// <param name="Kind">Observed answer-shape kind.</param>
	/// <param name="ExpiresAtUtc">Observation expiry.</param>
	public sealed record ModelScoutConstraintAdmission(
		string FunctionType,
		string Provider,
		string Model,
		string Kind,
		System.DateTime ExpiresAtUtc)
	{
		/// <summary>The capability envelope a replacement route was admitted under; it lasts as long as the selection.</summary>
		public ModelScoutConstraintAdmission(decimal minimumCapabilityScore, ModelScoutTier requiredTier, bool requireMeasuredCapabilityScore, bool requireCurrentFunctionEvidence, bool requiresVision)
			: this("", "", "", "capability-envelope", System.DateTime.MaxValue)
		{
			MinimumCapabilityScore = minimumCapabilityScore;
			RequiredTier = requiredTier;
			RequireMeasuredCapabilityScore = requireMeasuredCapabilityScore;
			RequireCurrentFunctionEvidence = requireCurrentFunctionEvidence;
			RequiresVision = requiresVision;
		}

		public decimal? MinimumCapabilityScore { get; init; }
		public ModelScoutTier? RequiredTier { get; init; }
		public bool RequireMeasuredCapabilityScore { get; init; }
		public bool RequireCurrentFunctionEvidence { get; init; }
		public bool RequiresVision { get; init; }
	}
}
