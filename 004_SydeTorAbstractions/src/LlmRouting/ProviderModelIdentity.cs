/*
 * Holds the identifier of a language model as a single immutable string value.
 */
using System.ComponentModel.DataAnnotations;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace SydeTor.Abstractions.LlmRouting;

public sealed record ProviderModelIdentity(string Model);
