namespace SydeTor.Abstractions.LlmRouting
{
    /// <summary>
    /// A single provider/model pair saved by the user for quick recall.
    /// </summary>
    public sealed record ModelFavorite(
        string Provider,
        string Model,
        string RouteName = null);
}
