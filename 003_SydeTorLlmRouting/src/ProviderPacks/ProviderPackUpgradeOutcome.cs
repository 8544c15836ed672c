/*
 * Names whether a provider pack upgrade applies automatically or needs review.
 */
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.ProviderPacks;
public enum ProviderPackUpgradeOutcome { Automatic, ReviewRequired, StrictlyCompatible = Automatic, RequiresReview = ReviewRequired }
