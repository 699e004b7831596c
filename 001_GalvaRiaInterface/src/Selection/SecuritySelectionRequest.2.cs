/*
 * Describes one request to select a security, as an immutable object built with an initializer.
 * Only Security is required; any other member may be omitted, leaving null or the enum default.
 */
using Avalonia.Controls;
using GalvaRia.Model;
using System.Collections.Generic;

namespace GalvaRia.Interface.Selection
{
    /// <summary>
    /// 统一合约选择请求。
    /// </summary>
    public sealed class SecuritySelectionRequest
    {
        public required Security Security { get; init; }

        public Control? SourceControl { get; init; }

        public SecuritySelectionScopeKind PreferredScope { get; init; }

        public SecuritySelectionSource SelectionSource { get; init; }

        public string? PreferredContractPageWidgetKey { get; init; }

        public string? PreferredContractPagePeriodKey { get; init; }

        public IReadOnlyList<Security>? SourceSecurities { get; init; }

        public string? SourceTitle { get; init; }

        public Block? SourceBlock { get; init; }
    }
}
