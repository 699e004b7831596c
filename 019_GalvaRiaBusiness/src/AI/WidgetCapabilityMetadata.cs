/*
 * Records that describe widgets, each carrying its key, names, aliases, visibility, AI-addability
 * and data flags, plus a group record that collects entries under one GroupName.
 */
using System.Collections.Generic;

namespace GalvaRia.Business.AI;

public sealed record WidgetCapabilityMetadata(
    string GroupName,
    string WidgetKey,
    string DisplayName,
    IReadOnlyList<string> Aliases,
    bool IsToolboxVisible,
    bool IsAiAddable,
    WidgetDataExposure DataExposure,
    IReadOnlyList<string> DataCapabilities,
    IReadOnlyList<string> CompositionScenarios);

public sealed record WidgetCapabilityGroup(
    string GroupName,
    IReadOnlyList<WidgetCapabilityMetadata> Items);
