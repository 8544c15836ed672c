/*
 * Enums for Crystal procedures: parameter types, safety classes for slots and strings, value
 * sources, binding kind, side-effect level, run mode and precondition checks.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SydeTor.Agent.Procedures;

public enum CrystalParamType { String, Path, Enum, Integer, Boolean }
public enum CrystalSlotSafetyClass { StrictToken, Path, Integer, Boolean }
public enum CrystalStringSafetyClass { StrictToken, PlainText }
public enum CrystalValueSource { Input, PriorResult }
public enum CrystalBindingKind { Direct, Template }
public enum CrystalSideEffect { ReadOnly, WritesLocal, Exec, ExternalSend, Destructive }
public enum CrystalMode { VerifiedCompletion, EvidencePreparation }
public enum CrystalPreconditionKind { FileExists, DirExists, EnvPresent, ToolAvailable, GitBranch }
