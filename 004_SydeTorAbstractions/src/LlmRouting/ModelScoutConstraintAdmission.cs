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
		System.DateTime ExpiresAtUtc);
}
