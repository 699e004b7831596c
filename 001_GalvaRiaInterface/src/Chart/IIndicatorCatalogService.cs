/*
 * Declares the indicator catalog service. It covers a snapshot read, shortcut id lists, custom
 * group layout, saving from the editor, local Pine indicators and per-period parameters, cloud
 * draft and Square subscription sync, read-only flags, and removal. Most writes return Task<bool>
 * and take an optional cancellation token. Changed is raised with
 * IndicatorCatalogChangedEventArgs.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Model.Indicator;

namespace GalvaRia.Interface.Chart
{
    /// <summary>
    /// 指标目录的目录状态管理服务接口
    /// </summary>
    public interface IIndicatorCatalogService
    {
        IndicatorCatalogSnapshot GetSnapshot();

        Task<bool> RestoreIndicatorSettingsAsync(
            string indicatorId,
            CancellationToken cancellationToken = default);

        IReadOnlyList<string> GetShortcutIndicatorIds();
        /// <summary>
        /// Both the synchronous and the async save default reason to the same text, so they record
        /// the same reason unless one is given.
        /// </summary>
        bool SaveShortcutIndicatorIds(IEnumerable<string> indicatorIds, string reason = "shortcut-list-save");
        Task<bool> SaveShortcutIndicatorIdsAsync(
            IEnumerable<string> indicatorIds,
            string reason = "shortcut-list-save",
            CancellationToken cancellationToken = default);
        IndicatorCustomGroupLayout GetCustomIndicatorGroupLayout();
        Task<bool> CreateCustomIndicatorGroupAsync(
            string groupName,
            CancellationToken cancellationToken = default);
        Task<bool> RenameCustomIndicatorGroupAsync(
            string groupName,
            string newGroupName,
            CancellationToken cancellationToken = default);
        Task<bool> DeleteCustomIndicatorGroupAsync(
            string groupName,
            CancellationToken cancellationToken = default);
        /// <summary>
        /// Group names come in a separate sequence from the per-group id lists because a dictionary
        /// carries no order. The group order is taken from groupNames.
        /// </summary>
        Task<bool> SaveCustomIndicatorGroupLayoutAsync(
            IEnumerable<string> groupNames,
            IReadOnlyDictionary<string, IReadOnlyList<string>> indicatorIdsByGroup,
            CancellationToken cancellationToken = default);
        /// <summary>
        /// Refresh and RefreshAsync both default reason to the same "manual" text.
        /// </summary>
        void Refresh(string reason = "manual");

        Task RefreshAsync(
            string reason = "manual",
            CancellationToken cancellationToken = default);

        Task<bool> SynchronizeSquareSubscriptionAsync(
            string indicatorId,
            bool installed,
            CancellationToken cancellationToken = default);

        Task<bool> EnsureIndicatorModelAsync(
            string indicatorId,
            CancellationToken cancellationToken = default);

        Task<IndicatorEditorSaveResult> SaveEditorIndicatorAsync(
            IndicatorEditorSaveRequest request,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Checks a local Pine indicator without saving it: null when SaveLocalPineIndicatorAsync
        /// would accept it, otherwise the reason. A null indicatorId means a new indicator.
        /// </summary>
        string? PreflightLocalPineIndicator(string? indicatorId, string name, string sourceCode, bool overlay);

        /// <summary>
        /// Saves a local (not cloud-synced) Pine indicator, new when indicatorId is null, and
        /// answers with the saved indicator's id. overlay puts it on the main chart.
        /// </summary>
        Task<IndicatorEditorSaveResult> SaveLocalPineIndicatorAsync(
            string? indicatorId,
            string name,
            string sourceCode,
            bool overlay,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// applyToAllPeriods chooses whether paramsJson is saved for periodKey alone or for every
        /// period.
        /// </summary>
        Task<bool> SaveLocalIndicatorParametersAsync(
            string indicatorId,
            string periodKey,
            string paramsJson,
            bool applyToAllPeriods,
            CancellationToken cancellationToken = default);

        Task<bool> DiscardCloudDraftAsync(
            string indicatorId,
            CancellationToken cancellationToken = default);

        Task<bool> SaveIndicatorReadonlyStateAsync(
            string indicatorId,
            bool isReadonly,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Custom indicators are deleted and Square indicators uninstalled through separate calls,
        /// each taking only the indicator id.
        /// </summary>
        Task<bool> DeleteCustomAsync(
            string indicatorId,
            CancellationToken cancellationToken = default);

        Task<bool> UninstallSquareAsync(
            string indicatorId,
            CancellationToken cancellationToken = default);

        event EventHandler<IndicatorCatalogChangedEventArgs>? Changed;
    }
}
