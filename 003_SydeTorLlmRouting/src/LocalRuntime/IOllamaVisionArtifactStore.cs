/*
 * Declares storage for Ollama vision artifacts, read against an expected digest. A projector
 * stream opens through a supplied download callback. Staging yields a candidate string, which
 * activation (given a verified repair result) or removal then takes.
 */
#nullable disable
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SydeTor.LlmRouting.LocalRuntime;

public interface IOllamaVisionArtifactStore
{
    Task<OllamaVisionArtifact> ReadAsync(string model, string expectedDigest, CancellationToken ct);
    Task<Stream> OpenProjectorAsync(VisionProjector component, Func<Stream, CancellationToken, Task> download, CancellationToken ct);
    Task<string> StageAsync(OllamaVisionArtifact original, VisionProjector component, CancellationToken ct);
    Task<bool> ActivateAsync(OllamaVisionArtifact original, string candidate, VisionRepairResult verified, CancellationToken ct);
    Task RemoveCandidateAsync(string candidate, CancellationToken ct);
}
