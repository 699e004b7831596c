/*
 * Declares private immutable records nested in the panel that hold the values behind its
 * governance, UI-debt and test-suite views. Positional records give value equality and
 * with-copies, so a changed item is a new instance. Most carry display text plus an AccentKey
 * string, while the heatmap and UI-debt records add counts. The task-mode record also holds a
 * Func<Task>, so the chosen adjustment can run asynchronously and be awaited by the caller.
 */
using Avalonia.Controls;
using GalvaRia.UI;
using System;
using System.Threading.Tasks;

namespace GalvaRia.CompositeControl.ComponentLibrary
{
    /// <summary>
    /// 組件庫主介面。
    /// 類別設計採 partial 分層。
    /// </summary>
    internal sealed partial class ComponentLibraryPanel : Border
    {
        #region Internal Types

        /// <summary>
        /// 根據本次未採納意見重新生成最新報告後，可選執行的調整模式。
        /// </summary>
        private sealed record GovernanceTaskModeItem(
            string Title,
            string Detail,
            string ActionText,
            string IconKey,
            Func<Task> Action);

        /// <summary>
        /// TextBlock 測試套件使用的局部 option record。
        /// </summary>
        private sealed record ComponentTextVariantChoice(
            string DisplayName,
            string ComponentKey,
            FxTextBlockVariant Variant);

        /// <summary>
        /// 溢出分頁派生使用的局部專屬 option record。
        /// </summary>
        private sealed record BasicOverflowTabOption(string Text, string ShortText, string Code)
        {
            /// <summary>
            /// Returns only Text, replacing the default record ToString that prints every property.
            /// Any control that shows this option by calling ToString therefore displays its full
            /// Text, not ShortText or Code.
            /// </summary>
            public override string ToString() => Text;
        }

        /// <summary>
        /// 治理概覽中的單項治理指標。
        /// </summary>
        private sealed record GovernanceMetric(string Title, string Value, string Detail, string AccentKey);

        /// <summary>
        /// UI 技術債 Token Heatmap 中的單一 token 治理資料。
        /// </summary>
        private sealed record GovernanceHeatmapItem(
            string TokenName,
            string Description,
            int ComponentCount,
            int DirectCount,
            int DerivedCount,
            string Risk,
            string AccentKey,
            string DefaultValue,
            string CurrentValue,
            bool IsOverridden);

        /// <summary>
        /// UI 技術債區塊中的單一原因統計項目。
        /// </summary>
        private sealed record UiDebtBreakdownItem(
            string Title,
            int Count,
            int FileCount,
            string Detail,
            string AccentKey);

        /// <summary>
        /// 治理報告歷程中的單一報告項目。
        /// </summary>
        private sealed record GovernanceReportHistoryItem(
            string Title,
            string Status,
            string Detail,
            string ReportPath,
            string AccentKey);

        #endregion
    }
}
