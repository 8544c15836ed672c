/*
 * Holds a goal's final reply text with its delivery and message identifiers and delivery state.
 */
using SydeTor.Llm;

namespace SydeTor.Agent.Communication;

public sealed record GoalFinalReply(
    string DeliveryId,
    string MessageId,
    string Text,
    GoalDeliveryState Disposition);
