/*
 * Declares a minimal chat model option that pairs a key with a provider and a model.
 */
namespace SydeTor.Chat;

public sealed record ChatModelOption(string Key, string Provider, string Model);
