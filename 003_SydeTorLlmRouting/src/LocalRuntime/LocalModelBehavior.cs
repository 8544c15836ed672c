/*
 * Defines four labels, starting with Unknown, for how a local model behaves.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using Microsoft.Win32;

namespace SydeTor.LlmRouting.LocalRuntime;

public enum LocalModelBehavior { Unknown, Abliterated, Uncensored, Standard }
