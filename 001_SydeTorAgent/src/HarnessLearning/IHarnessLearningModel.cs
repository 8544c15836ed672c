namespace SydeTor.HarnessLearning;

/// <summary>
/// One bounded model function the learning engine measures strategies against. Identity names
/// everything that can change an answer (route, model, settings, code versions), so results
/// measured under one identity are never reused under another.
/// </summary>
public interface IHarnessLearningModel
{
    string Identity { get; }

    Task<LearningModelReply> CompleteAsync(string prompt, CancellationToken ct);
}
