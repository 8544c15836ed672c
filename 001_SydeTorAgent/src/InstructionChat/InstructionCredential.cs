namespace SydeTor.Agent.InstructionChat;

/// <summary>
/// A resolved instruction credential: the stored name and its decrypted
/// secret value. The value exists to be injected into a tool call's
/// headers; nothing else treats it as data or emits it outward.
/// </summary>
public sealed record InstructionCredential(string Name, string Secret);
