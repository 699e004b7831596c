/*
 * Remembers the position analysis widget's last selected tab for each scope id, on top of a scoped
 * preference store. Both constructors build the store from the same static options. The
 * parameterless one lets the options resolve the config path through AppPaths, and the other
 * passes an explicit file. Reads return a default preference when nothing is stored, saves write a
 * fresh object, and copying fills a missing target scope from a source scope. NormalizePreference
 * and AreEqual reach the store only through StoreOptions.
 */
using System;
using System.Text.Json.Serialization;
using GalvaRia.Business.Paths;
using GalvaRia.Business.Persistence;
using GalvaRia.Interface.Persistence;

namespace GalvaRia.Widgets.PositionAnalysis;

/// <summary>
/// 持仓分析组件的偏好服务，按范围标识读写上次选中的标签。
/// </summary>
internal sealed class PositionAnalysisPreferenceService
{
    /// <summary>
    /// 当前组件偏好契约版本。
    /// </summary>
    private const int CurrentVersion = 1;

    /// <summary>
    /// 默认关注标签。
    /// </summary>
    public const string DefaultSelectedTab = "track";

    /// <summary>
    /// 默认使用的稳定范围标识。
    /// </summary>
    public const string DefaultScopeId = "default-position-analysis";

    /// <summary>
    /// 使用指定配置文件初始化偏好服务。
    /// </summary>
    /// <param name="configFilePath">偏好配置文件路径。</param>
    public PositionAnalysisPreferenceService(string configFilePath)
    {
        _store = new ScopedUserPreferenceStore<PositionAnalysisPreference>(StoreOptions, configFilePath);
    }

    /// <summary>
    /// 使用默认应用级配置初始化偏好服务。
    /// </summary>
    public PositionAnalysisPreferenceService()
    {
        // Shared calls this constructor during static initialization. Static initializers run in
        // textual order and StoreOptions is declared before Shared, so StoreOptions is already set
        // here.
        _store = new ScopedUserPreferenceStore<PositionAnalysisPreference>(StoreOptions);
    }

    /// <summary>
    /// 按持仓分析范围读取关注标签；不存在时返回默认值。
    /// </summary>
    public PositionAnalysisPreference GetPreference(string scopeId)
    {
        PositionAnalysisPreference? preference = _store.GetPreference(scopeId);
        // A null result yields a new preference whose tab is the model's initial value "track".
        return preference ?? new PositionAnalysisPreference();
    }

    /// <summary>
    /// 保存持仓分析范围当前关注的标签。
    /// </summary>
    public void SaveSelectedTab(string scopeId, string selectedTab)
    {
        var preference = new PositionAnalysisPreference
        {
            SelectedTab = selectedTab
        };
        // The tab text goes in as passed; this method itself does not call NormalizeSelectedTab.
        _store.SavePreference(scopeId, preference);
    }

    /// <summary>
    /// 当源偏好存在且目标偏好尚未创建时复制一次。
    /// </summary>
    public bool CopyPreferenceIfMissing(string sourceScopeId, string targetScopeId)
    {
        return _store.CopyPreferenceIfMissing(sourceScopeId, targetScopeId);
    }

    /// <summary>
    /// 将空范围转换为默认范围，避免不同调用方写入不同空标识导致重复偏好。
    /// </summary>
    public static string NormalizeScopeId(string? scopeId)
    {
        return ScopedUserPreferenceScope.Normalize(scopeId, DefaultScopeId);
    }

    /// <summary>
    /// 收束标签值，避免异常输入写入配置后影响持仓分析加载。
    /// </summary>
    internal static string NormalizeSelectedTab(string? selectedTab)
    {
        // Null becomes empty and surrounding whitespace is trimmed, so "  track " is kept as
        // "track" while "   " falls back to the default.
        string value = selectedTab?.Trim() ?? string.Empty;
        // The 64-character limit is measured on the trimmed text.
        if (string.IsNullOrEmpty(value)
            || value.Length > 64)
        {
            return DefaultSelectedTab;
        }

        // Any non-empty trimmed value of up to 64 characters passes; it is not checked against a
        // list of known tabs.
        return value;
    }

    /// <summary>
    /// 规范化偏好对象的内部值。
    /// </summary>
    private static PositionAnalysisPreference NormalizePreference(PositionAnalysisPreference preference)
    {
        // Returns a new instance and leaves the input object unchanged.
        return new PositionAnalysisPreference
        {
            SelectedTab = NormalizeSelectedTab(preference.SelectedTab)
        };
    }

    /// <summary>
    /// 判断两个偏好是否语义相同。
    /// </summary>
    private static bool AreEqual(PositionAnalysisPreference left, PositionAnalysisPreference right)
    {
        // The comparison is ordinal and case-sensitive, so "Track" and "track" count as different.
        return string.Equals(left.SelectedTab, right.SelectedTab, StringComparison.Ordinal);
    }

    /// <summary>
    /// 偏好存储。
    /// </summary>
    private readonly IScopedUserPreferenceStore<PositionAnalysisPreference> _store;

    /// <summary>
    /// 组装偏好存取期关键信息。
    /// </summary>
    private static readonly ScopedUserPreferenceStoreOptions<PositionAnalysisPreference> StoreOptions = new(
        featureName: nameof(PositionAnalysisPreferenceService),
        currentVersion: CurrentVersion,
        defaultScopeId: DefaultScopeId,
        resolveConfigFilePath: AppPaths.GetPositionAnalysisPreferencePath,
        normalizeAndClone: NormalizePreference,
        areEqual: AreEqual);

    /// <summary>
    /// 全局共享偏好服务实例，确保组件切换或重新加载时读取同一份已保存偏好。
    /// </summary>
    public static readonly PositionAnalysisPreferenceService Shared = new();
}
