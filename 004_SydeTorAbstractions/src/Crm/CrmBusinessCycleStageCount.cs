namespace SydeTor.Abstractions.Crm;

/// <summary>A cheap count of live cycles still at one explicit business stage.</summary>
public sealed record CrmBusinessCycleStageCount(string Stage, int Count);
