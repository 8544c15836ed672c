/*
 * Notifies only when work has a result: "report" always, "verified_actions" only with a verified
 * change, otherwise a verified change or at least two minutes elapsed.
 */
namespace SydeTor.Agent.Continual;

public static class CompletedWorkNotificationPolicy
{
    public static bool IsSignificant(
        bool hasVerifiedChange,
        TimeSpan elapsed,
        bool hasResult,
        string? deliveryMode = null) =>
        hasResult && (deliveryMode switch
        {
            "report" => true,
            "verified_actions" => hasVerifiedChange,
            _ => hasVerifiedChange || elapsed >= TimeSpan.FromMinutes(2)
        });
}
