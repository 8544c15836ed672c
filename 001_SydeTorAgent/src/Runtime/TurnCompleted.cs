/*
 * Turn event carrying a finished turn's final text and elapsed duration.
 */
using System;
using System.Text.Json.Serialization;

namespace SydeTor.Agent.Runtime;

public sealed record TurnCompleted(string TurnId, string FinalText, TimeSpan Duration, bool ReplacesStreamedText = false) : TurnEvent(TurnId);
