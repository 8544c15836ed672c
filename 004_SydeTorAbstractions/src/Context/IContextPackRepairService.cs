/*
 * Returns a repaired pack, given the request, the original pack and its audit result.
 */
namespace SydeTor.Abstractions.Context;

public interface IContextPackRepairService
{
    Task<ContextPack> RepairAsync(
        ContextPackRequest request,
        ContextPack pack,
        ContextPackAuditResult audit,
        CancellationToken ct = default);
}
