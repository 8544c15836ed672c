/*
 * Holds the provider, model and proof digest an admission validator was constructed with.
 */
namespace SydeTor.LlmRouting.Services;

public sealed record InferenceAdmissionIdentity(string Provider, string Model, string ProofSha256);
