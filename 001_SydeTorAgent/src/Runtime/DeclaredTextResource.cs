/*
 * Describes a text resource, with an optional SHA-256 and a 512 KiB default byte cap.
 */
namespace SydeTor.Agent.Runtime;

public sealed record DeclaredTextResource(
    string Id,
    string Title,
    string Path,
    string? Sha256,
    long MaximumBytes = 524_288);
