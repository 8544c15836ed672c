namespace SydeTor.Abstractions.Billing;

/// <summary>
/// Plan codes that change how a workspace is operated, not merely how much of
/// it can be used.
/// </summary>
public static class WorkspacePlans
{
    public const string Crm = "crm-seat";
    public const string Growth = "growth-workspace-v1";
    public const int GrowthMonthlyCents = 9900;
    public const int GrowthOperators = 3;
    public const int GrowthProspectsPerSearch = 100;
    public const int GrowthLookupsPerMonth = 1000;

    public static bool IsGrowth(string? code) =>
        string.Equals(code, Growth, StringComparison.Ordinal);

    public static int CheckoutQuantity(string code, int seats) =>
        IsGrowth(code) ? 1 : Math.Max(1, seats);

    public static int OperatorLimit(string code, int quantity) =>
        IsGrowth(code) ? GrowthOperators : quantity;
}
