/*
 * Defines labels for local models: a behavior kind, one of three managed Ollama states, and a tool
 * probe verdict.
 */
#nullable disable
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Providers;
using SydeTor.LlmRouting.Services;

namespace SydeTor.LlmRouting.LocalRuntime;

/// <summary>
/// As the zero value, Unknown is what an unset behavior holds.
/// </summary>
public enum LocalModelBehavior { Unknown, Abliterated, Uncensored, Standard }

public enum ManagedOllamaState { Pulling, Downloaded, Active }

/// <summary>
/// Failed is the zero value, so a default verdict counts as failed.
/// </summary>
public enum OllamaToolProbeVerdict { Failed, Passed }
