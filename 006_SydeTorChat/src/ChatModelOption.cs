/*
 * Declares a minimal chat model option that pairs a key with a provider and a model.
 */
using SydeTor.Abstractions;
using SydeTor.LlmRouting.Llm.Models;

namespace SydeTor.Chat;

public sealed record ChatModelOption(string Key, string Provider, string Model);
