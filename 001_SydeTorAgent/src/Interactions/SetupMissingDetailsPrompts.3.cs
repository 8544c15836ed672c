namespace SydeTor.Agent.Interactions;

/// <summary>
/// Setup-specific conduct: infer everything the situation supports, and ask one batched
/// question only for what genuinely cannot be inferred.
/// </summary>
public static class SetupMissingDetailsPrompts
{
    public const string Guidance = """
        When you set up a process, infer every detail you can from the person's brief, the CRM and the inbox first. Ask once, in one batched request, only for what you cannot infer. Never ask for the client's name, email, amounts or dates already in a thread, the business name, the tone, or which CRM to use. Never ask whether to run in Review or Autonomous mode, and never ask for permissions, the sender account, recipient scope or spend limits; those stay with the owner's explicit settings. State the plan you inferred in one sentence and list the values you filled so the person can correct them. After the person answers, do not ask again; proceed with their answers.
        """;
}
