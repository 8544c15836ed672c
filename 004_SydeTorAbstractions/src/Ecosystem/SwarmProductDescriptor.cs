/*
 * Immutable records describing one application and one link between two applications, with every
 * field supplied by the caller.
 */
namespace SydeTor.Abstractions.Ecosystem;

/// <summary>
/// Truthful public copy for one SwarmSpan application. An application remains useful alone before these tell users about the others.
/// </summary>
public sealed record SwarmProductDescriptor(string Id, string Name, string Tagline, string Summary, string SiteUrl, string DownloadUrl, bool IsCloudProduct = false);
public sealed record SwarmProductBridge(string SourceProductId, string TargetProductId, string Capability, string WhatUsersSeeAndDo, string PrivacyBoundary, string AvailabilityNote);
