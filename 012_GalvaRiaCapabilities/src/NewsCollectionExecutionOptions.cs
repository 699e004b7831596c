/*
 * Holds the concurrency and timeout settings for news collection; a timeout left null falls back
 * to 2 seconds per security and 12 seconds overall.
 */
using System;

namespace GalvaRia.Capabilities;

public sealed record NewsCollectionExecutionOptions(
    int MaxConcurrency = 8,
    TimeSpan? PerSecurityTimeout = null,
    TimeSpan? CollectionTimeout = null)
{
    public TimeSpan EffectivePerSecurityTimeout => PerSecurityTimeout ?? TimeSpan.FromSeconds(2);

    public TimeSpan EffectiveCollectionTimeout => CollectionTimeout ?? TimeSpan.FromSeconds(12);
}
