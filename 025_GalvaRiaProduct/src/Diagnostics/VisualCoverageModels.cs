namespace GalvaRia.Product.Diagnostics;

/// <summary>One registered entry of the visual coverage list.</summary>
internal sealed record VisualCoverageEntry(
    string Category,
    string Name,
    string Source,
    string State,
    string Trigger,
    bool IsCaptureTarget);

/// <summary>A place in the source tree that looks like a visual surface.</summary>
internal sealed record VisualCoverageSignal(
    string Category,
    string Source,
    string Signal,
    string SuggestedGalleryArea);

/// <summary>The counts of a coverage report.</summary>
internal sealed record VisualCoverageSummary(
    int RegisteredEntries,
    int CaptureTargets,
    int DetectedSignals,
    int CoveredSignals,
    int UncoveredSignals);

/// <summary>A coverage report: the registered entries and the signals that none of them covers.</summary>
internal sealed record VisualCoverageReport(
    DateTimeOffset GeneratedAt,
    string RepositoryRoot,
    VisualCoverageSummary Summary,
    IReadOnlyList<VisualCoverageEntry> RegisteredEntries,
    IReadOnlyList<VisualCoverageSignal> UncoveredSignals);
