/*
 * Declares whether a working context checkpoint is missing, available or needs reconstruction.
 */
using System.Text.Json;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.ProvenContinuity;

namespace SydeTor.Agent.ToolUseEngine;

public enum WorkingContextLoadStatus { Missing, Available, ReconstructionRequired }
