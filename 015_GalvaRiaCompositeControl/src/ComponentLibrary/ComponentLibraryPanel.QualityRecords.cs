using System.Collections.Generic;
using Avalonia.Controls;

namespace GalvaRia.CompositeControl.ComponentLibrary;

internal sealed partial class ComponentLibraryPanel : Border
{
    // 변경 영향 시뮬레이션 한 줄.
    private sealed record ChangeImpactSimulationItem(
        string Title,
        string Detail,
        string Risk,
        string AccentKey);

    // 디자인 품질 점수 한 줄.
    private sealed record DesignQualityScoreItem(
        string Title,
        int Score,
        string Detail,
        string AccentKey);

    // Figma 토큰 가져오기 사전 점검 요약.
    private sealed record FigmaPreflightSummary(
        bool IsValid,
        int TokenCount,
        int ColorCount,
        int DimensionCount,
        int ComponentCount,
        int MissingValueCount,
        int NewTokenCount,
        int ExistingTokenCount,
        int PotentialRemoveCount,
        int DuplicateKeyCount,
        IReadOnlyList<string> Samples,
        IReadOnlyList<string> ConflictSamples,
        string Detail);

    // 컴포넌트 선택 가이드 한 줄.
    private sealed partial record ComponentDecisionGuideItem(
        string Title,
        string UseWhen,
        string AvoidWhen,
        string ComponentName,
        string IconKey);
}
