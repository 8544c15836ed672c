/*
 * Turns text into a float vector, and the result may be null.
 */
namespace SydeTor.Services.Abstractions;

public interface IServiceEmbedder
{
    Task<float[]?> EmbedAsync(string text, CancellationToken ct = default);
}
