/*
 * Holds one model's scored evaluation for a function type and decides whether it can back a
 * candidate. Matches checks the normalized function type, provider and model (case-insensitive), a
 * score within 0..1, a positive case count and a 64-hex-digit suite hash. It then requires the
 * evaluation window to contain the current time, and the candidate's unexpired function evidence
 * to carry the same proof identity.
 */
using System.Linq;
using System.Text.Json.Serialization;

namespace SydeTor.Abstractions.LlmRouting
{
	/// <summary>A concrete model observation scoped to one function qualification axis.</summary>
	public sealed record ModelScoutFunctionPerformance(
		string FunctionType,
		string Provider,
		string Model,
		string SuiteSha256,
		[property: JsonPropertyName("proofIdentitySha256")]
		string QualificationProofIdentitySha256,
		decimal Score,
		int CaseCount,
		System.DateTime EvaluatedAtUtc,
		System.DateTime ExpiresAtUtc)
	{
		/// <summary>True only while the source is unexpired and its proof identity still matches the candidate's evidence.</summary>
		public bool Matches(
			ModelScoutRecommendationRequest request,
			ModelScoutCandidate candidate,
			System.DateTime? nowUtc = null)
		{
			// The clock is read once so every expiry comparison uses the same instant, and a
			// supplied time makes the result repeatable.
			var now = nowUtc ?? System.DateTime.UtcNow;
			// A candidate with null FunctionEvidence fails the pattern and yields false. Proof
			// identities compare with case-sensitive ==, unlike provider and model. Example:
			// evaluated yesterday and expiring tomorrow, but with evidence that expired an hour
			// ago, this returns false.
			return string.Equals(
					ModelScoutFunctionEvidence.NormalizeFunctionType(FunctionType),
					ModelScoutFunctionEvidence.NormalizeFunctionType(request.FunctionType),
					System.StringComparison.Ordinal)
				&& !string.IsNullOrWhiteSpace(Provider)
				&& !string.IsNullOrWhiteSpace(Model)
				&& Provider.Equals(candidate.Provider, System.StringComparison.OrdinalIgnoreCase)
				&& Model.Equals(candidate.Model, System.StringComparison.OrdinalIgnoreCase)
				&& Score is >= decimal.Zero and <= decimal.One
				&& CaseCount > 0
				&& SuiteSha256 is { Length: 64 }
				&& SuiteSha256.All(System.Uri.IsHexDigit)
				&& EvaluatedAtUtc <= now
				&& ExpiresAtUtc > now
				&& ExpiresAtUtc > EvaluatedAtUtc
				&& candidate.FunctionEvidence is { } evidence
				&& evidence.ExpiresAtUtc > now
				&& evidence.ProofIdentitySha256 == QualificationProofIdentitySha256;
		}
	}
}
