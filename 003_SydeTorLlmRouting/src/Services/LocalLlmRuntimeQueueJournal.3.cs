using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Services;

internal sealed partial class LocalLlmRuntimeQueueJournal
{
    [JsonSerializable(typeof(LocalLlmRuntimeQueueItem))]
    [JsonSerializable(typeof(ServiceHistory))]
    private sealed partial class QueueJsonContext : JsonSerializerContext;
}
