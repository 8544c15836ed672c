/*
 * Immutable result records: a named weight with its digest and size, a model artifact pairing its
 * JSON manifest with those weights, and a probe outcome over the images it checked.
 */
namespace SydeTor.LlmRouting.LocalRuntime;

using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

public sealed record OllamaWeight(string Name, string Digest, long Size);

public sealed record OllamaVisionArtifact(
    string Model,
    string Digest,
    System.Text.Json.Nodes.JsonObject Manifest,
    IReadOnlyList<OllamaWeight> Weights);

public sealed record LocalVisionProbe(
    bool Passed,
    string Model,
    string ArtifactDigest,
    int ImagesChecked,
    IReadOnlyList<string> Answers,
    string Message);
