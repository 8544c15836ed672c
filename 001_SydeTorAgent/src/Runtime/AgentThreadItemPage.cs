/*
 * One page of thread items, with a cursor for the next page and a flag saying whether more items
 * follow.
 */
namespace SydeTor.Agent.Runtime;

using System.Collections.Generic;

public sealed record AgentThreadItemPage(
    IReadOnlyList<AgentThreadItem> Items,
    AgentThreadCursor NextCursor,
    bool HasMore);
