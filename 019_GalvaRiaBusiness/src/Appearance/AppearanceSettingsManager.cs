/*
 * Keeps the app's appearance settings in one process-wide instance: it loads them from a JSON
 * settings file, pushes them into ThemeManager.Current, and writes them back after each change.
 * Public calls take the shared SyncRoot lock, initialize lazily, change the single _config, then
 * run ApplyConfigInternal or a narrower apply step and finish with SaveConfig. ApplyConfigInternal
 * compares the new settings with a deep-cloned copy of the old ones, so only changed theme, font,
 * metric, reference and color overrides reach ThemeManager. Custom themes are theme.json packages
 * under the themes directory and are re-registered on each reload. A system theme watcher can
 * switch the theme while following the system is turned on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Styling;
using GalvaRia.Business.Paths;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.Business.Appearance
{
    /// <summary>
    /// Only one instance exists, and it is obtained through Instance because the constructor is
    /// private. Every member that reads or writes _config, _customThemes or the watcher state does
    /// so while holding SyncRoot.
    /// </summary>
    public sealed class AppearanceSettingsManager
    {
        /// <summary>
        /// Marks a semantic token name as a metric reference; stripping it gives the metric
        /// resource key that the reference writes to, so "font-size.md.Reference" targets
        /// "font-size.md".
        /// </summary>
        private const string MetricReferenceSuffix = ".Reference";
        /// <summary>
        /// Static lock shared by instance creation and by every member that touches state. C# lock
        /// is reentrant on the same thread, which lets EnsureInitialized call Initialize while the
        /// caller already holds it.
        /// </summary>
        private static readonly object SyncRoot = new();
        private static AppearanceSettingsManager? _instance = null;

        /// <summary>
        /// Live settings, assigned by Initialize, so each public member calls EnsureInitialized
        /// before touching them. NormalizeConfig and ApplyConfigInternal change this object in
        /// place rather than replacing it.
        /// </summary>
        private AppearanceSettingsConfig _config = default!;
        /// <summary>
        /// Set only after every step of Initialize has finished, so an exception while loading or
        /// applying leaves it false and the next call tries again.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Custom theme manifests keyed by Id, ignoring case, and rebuilt from disk by
        /// ReloadCustomThemesInternal; only themes held here can be removed through
        /// DeleteCustomTheme.
        /// </summary>
        private readonly Dictionary<string, CustomThemeManifest> _customThemes = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Started and stopped by ApplyConfigInternal according to FollowSystemTheme; its change
        /// event is routed to OnSystemThemeChanged.
        /// </summary>
        private readonly SystemThemeWatcher _systemThemeWatcher = new();

        private AppearanceSettingsManager()
        {
            // Subscribed once for the lifetime of the single instance; the handler ignores events
            // until initialization has completed.
            _systemThemeWatcher.SystemThemeChanged += OnSystemThemeChanged;
        }

        public static AppearanceSettingsManager Instance
        {
            get
            {
                // The first check skips the lock once the instance exists, and the ??= inside the
                // lock is the second check, so two threads racing here still create only one
                // instance.
                if (_instance is null)
                {
                    lock (SyncRoot)
                    {
                        _instance ??= new AppearanceSettingsManager();
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// Resolved through AppPaths on every access rather than cached.
        /// </summary>
        public string SettingsFilePath => AppPaths.GetAppearanceSettingsPath();

        /// <summary>
        /// Reading this creates the themes directory if it is missing and returns its full path.
        /// </summary>
        public string ThemesRootDirectory => EnsureThemesRootDirectory();

        public IReadOnlyList<CustomThemeManifest> CustomThemes
        {
            get
            {
                lock (SyncRoot)
                {
                    EnsureInitialized();
                    // Returns a sorted array snapshot, so later reloads or imports do not change a
                    // list the caller already holds.
                    return _customThemes.Values
                        .OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase)
                        .ToArray();
                }
            }
        }

        /// <summary>
        /// Returns at once after the first successful run. Order matters: _config must be loaded
        /// before ReloadCustomThemesInternal, because that method reads _config.ThemeId and may
        /// reset it.
        /// </summary>
        public void Initialize()
        {
            lock (SyncRoot)
            {
                if (_initialized)
                    return;

                _config = LoadConfig();
                ReloadCustomThemesInternal();
                // No previous config is passed, so every comparison in ApplyConfigInternal treats
                // all values as new and pushes them to ThemeManager.
                ApplyConfigInternal(_config);
                _initialized = true;
            }
        }

        /// <summary>
        /// Returns a deep clone, so a caller can edit the copy and later hand it to SaveAndApply
        /// without having changed the live settings in the meantime.
        /// </summary>
        public AppearanceSettingsConfig GetSettingsCopy()
        {
            lock (SyncRoot)
            {
                EnsureInitialized();
                return CloneConfig(_config);
            }
        }

        /// <summary>
        /// 保存【度量值覆盖】并立即应用，同时刷新引用该度量值的语义 Token。
        /// </summary>
        public void SaveMetricOverride(string resourceKey, double value)
        {
            // Validation runs before the lock is taken. Zero is accepted, while NaN, infinities
            // and negative values throw.
            if (string.IsNullOrWhiteSpace(resourceKey))
                throw new ArgumentException("resourceKey 不能为空。", nameof(resourceKey));
            if (double.IsNaN(value) || double.IsInfinity(value) || value < 0)
                throw new ArgumentOutOfRangeException(nameof(value), "度量值必须大于等于 0。");

            lock (SyncRoot)
            {
                EnsureInitialized();
                // Stores the value and applies the token, then mirrors it into base font sizes
                // through GetFontSizeAliases. Next it re-resolves the semantic references that
                // point at this key, and only then saves. For example, saving "font-size.lg" as 20
                // also sets the base sizes Big and Bigger to 20.
                _config.MetricTokenOverrides[resourceKey] = value;
                ThemeManager.Current.SetMetricToken(resourceKey, value);
                ApplyFontSizeMetricOverride(resourceKey, value);
                ApplyMetricReferenceOverridesForReference(resourceKey);
                SaveConfig(_config);
            }
        }

        /// <summary>
        /// 恢复【度量值覆盖】— 与 SaveMetricOverride 对称。
        /// </summary>
        public void ResetMetricOverride(string resourceKey)
        {
            // A blank key returns without touching ThemeManager or the settings file, and so does
            // a key with no stored override.
            if (string.IsNullOrWhiteSpace(resourceKey))
                return;

            lock (SyncRoot)
            {
                EnsureInitialized();
                if (!_config.MetricTokenOverrides.Remove(resourceKey))
                    return;
                // Undoes each step of SaveMetricOverride: it drops the token override, resets the
                // aliased base font sizes and re-resolves the references that point at this key.
                ThemeManager.Current.RemoveTokenOverride(resourceKey);
                ResetFontSizeMetricOverride(resourceKey);
                ApplyMetricReferenceOverridesForReference(resourceKey);
                SaveConfig(_config);
            }
        }

        /// <summary>
        /// Stores a font family override for one token key and applies it at once. Both arguments
        /// must be non-blank, or an ArgumentException is thrown before the lock is taken.
        /// </summary>
        public void SaveFontFamilyTokenOverride(string resourceKey, string fontFamily)
        {
            if (string.IsNullOrWhiteSpace(resourceKey))
                throw new ArgumentException("resourceKey 不能为空。", nameof(resourceKey));
            if (string.IsNullOrWhiteSpace(fontFamily))
                throw new ArgumentException("fontFamily 不能为空。", nameof(fontFamily));

            lock (SyncRoot)
            {
                EnsureInitialized();
                _config.FontFamilyTokenOverrides[resourceKey] = fontFamily;
                ThemeManager.Current.SetFontFamilyToken(resourceKey, fontFamily);
                SaveConfig(_config);
            }
        }

        /// <summary>
        /// As in ResetMetricOverride, nothing is saved unless an override for the key was actually
        /// removed.
        /// </summary>
        public void ResetFontFamilyTokenOverride(string resourceKey)
        {
            if (string.IsNullOrWhiteSpace(resourceKey))
                return;

            lock (SyncRoot)
            {
                EnsureInitialized();
                if (!_config.FontFamilyTokenOverrides.Remove(resourceKey))
                    return;

                ThemeManager.Current.RemoveTokenOverride(resourceKey);
                SaveConfig(_config);
            }
        }

        /// <summary>
        /// Stores and applies a batch of color overrides for the current theme through
        /// SaveColorOverridesCore.
        /// </summary>
        public void SaveColorOverrides(IEnumerable<(string ColorKey, string BrushKey, string ColorValue)> overrides)
        {
            if (overrides == null)
                throw new ArgumentNullException(nameof(overrides));

            lock (SyncRoot)
            {
                EnsureInitialized();
                SaveColorOverridesCore(overrides, persist: true, refreshResources: true);
            }
        }

        /// <summary>
        /// Applies the same kind of batch to ThemeManager without storing it in _config or writing
        /// the file, so these values are not part of the saved settings.
        /// </summary>
        public void ApplyColorOverridesTransient(IEnumerable<(string ColorKey, string BrushKey, string ColorValue)> overrides)
        {
            if (overrides == null)
                throw new ArgumentNullException(nameof(overrides));

            lock (SyncRoot)
            {
                EnsureInitialized();
                SaveColorOverridesCore(overrides, persist: false, refreshResources: true);
            }
        }

        /// <summary>
        /// Removes overrides for the given keys from the current theme only. Blank keys are
        /// skipped, and keys that differ only by case are handled once.
        /// </summary>
        public void ResetColorOverrides(IEnumerable<string> colorKeys)
        {
            if (colorKeys == null)
                throw new ArgumentNullException(nameof(colorKeys));

            lock (SyncRoot)
            {
                EnsureInitialized();
                // May create an empty map for the theme; that map reaches the disk only if some
                // key is removed.
                var themeOverrides = GetOrCreateThemeColorOverrides(_config.ThemeId);
                var changed = false;
                using (ThemeManager.Current.DeferNotifications())
                {
                    foreach (var colorKey in colorKeys.Where(key => !string.IsNullOrWhiteSpace(key)).Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        if (themeOverrides.TryGetValue(colorKey, out var existing))
                        {
                            themeOverrides.Remove(colorKey);
                            // An entry with no ResourceKey was applied under its color key, so the
                            // removal uses the same key the apply path would have used.
                            var resourceKey = string.IsNullOrEmpty(existing?.ResourceKey) ? colorKey : existing.ResourceKey;
                            ThemeManager.Current.RemoveColorTokenOverride(resourceKey, existing?.BrushKey);
                            changed = true;
                        }
                    }
                }
                // The file is written only when at least one override was removed.
                if (changed)
                    SaveConfig(_config);
            }
        }

        /// <summary>
        /// Shared by the saving and transient paths. When persist is false no theme map is fetched,
        /// and the null map is never read, because every use of it sits behind the same flag.
        /// </summary>
        private void SaveColorOverridesCore(IEnumerable<(string ColorKey, string BrushKey, string ColorValue)> overrides, bool persist, bool refreshResources)
        {
            var themeOverrides = persist ? GetOrCreateThemeColorOverrides(_config.ThemeId) : null;
            using (ThemeManager.Current.DeferNotifications())
            {
                foreach (var item in overrides)
                {
                    var colorKey = item.ColorKey;
                    var brushKey = item.BrushKey;
                    var colorValue = item.ColorValue;
                    // An entry with a blank color key or a blank value is skipped entirely and is
                    // neither stored nor applied.
                    if (string.IsNullOrWhiteSpace(colorKey) || string.IsNullOrWhiteSpace(colorValue))
                        continue;

                    // Brush keys are normalized before storing and applying, the same form
                    // NormalizeConfig gives stored entries.
                    var normalizedBrushKey = LegacyBrushKeyNormalizer.Normalize(brushKey, LegacyBrushUsageContext.Default)!;
                    if (persist)
                    {
                        // The stored entry replaces any previous one and carries no ResourceKey,
                        // so later removals and comparisons fall back to the color key. It is
                        // stored before parsing, so a value that Color.Parse rejects is still
                        // saved even though it is not applied.
                        themeOverrides![colorKey] = new AppearanceColorTokenOverride
                        {
                            BrushKey = normalizedBrushKey,
                            ColorValue = colorValue,
                        };
                    }

                    try
                    {
                        // If parsing or applying fails for one entry, the exception is caught and
                        // the loop moves on to the next entry.
                        ThemeManager.Current.SetColorToken(colorKey, Avalonia.Media.Color.Parse(colorValue), normalizedBrushKey, refreshResources);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            // The file is written once after the whole batch rather than once per entry.
            if (persist)
                SaveConfig(_config);
        }

        /// <summary>
        /// Replaces the whole settings object. The incoming object is cloned, so normalization
        /// never changes the caller's instance and it is not kept. The old settings are cloned
        /// first so ApplyConfigInternal can compare against them.
        /// </summary>
        public void SaveAndApply(AppearanceSettingsConfig config)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));

            lock (SyncRoot)
            {
                EnsureInitialized();
                var previousConfig = CloneConfig(_config);
                _config = NormalizeConfig(CloneConfig(config));
                ApplyConfigInternal(_config, previousConfig);
                SaveConfig(_config);
            }
        }

        /// <summary>
        /// A blank themeId is replaced by "ThemeDark" during normalization. An id that
        /// ThemeManager.SetTheme refuses also falls back to "ThemeDark" inside ApplyConfigInternal,
        /// and that fallback is what gets saved.
        /// </summary>
        public void SaveAndApplyTheme(string themeId)
        {
            lock (SyncRoot)
            {
                EnsureInitialized();
                // Cloned before the change so the comparison still sees the old ThemeId; only the
                // theme and the color overrides that depend on it change.
                var previousConfig = CloneConfig(_config);
                // 用户显式选主题 => 关闭「跟随系统」，避免下一次启动被系统主题覆盖
                _config.FollowSystemTheme = false;
                _config.ThemeId = themeId;
                ApplyConfigInternal(_config, previousConfig);
                SaveConfig(_config);
            }
        }

        /// <summary>
        /// 是否开启「跟随系统主题」。
        /// </summary>
        public bool IsFollowSystemTheme
        {
            get
            {
                lock (SyncRoot)
                {
                    EnsureInitialized();
                    return _config.FollowSystemTheme;
                }
            }
        }

        /// <summary>
        /// 切换「跟随系统主题」开关。
        /// - 开启：立即读取系统主题并应用对应内置主题，之后随系统实时切换；
        /// - 关闭：保留当前主题，不再随系统切换。
        /// </summary>
        public void SaveAndApplyFollowSystem(bool enabled)
        {
            lock (SyncRoot)
            {
                EnsureInitialized();
                // Returns without saving when the flag already has the requested value.
                if (_config.FollowSystemTheme == enabled)
                    return;

                var previousConfig = CloneConfig(_config);
                // ApplyConfigInternal does the actual switching. When enabled it replaces ThemeId
                // with the id derived from the system and starts the watcher. When disabled it
                // stops the watcher and keeps the current ThemeId.
                _config.FollowSystemTheme = enabled;
                ApplyConfigInternal(_config, previousConfig);
                SaveConfig(_config);
            }
        }

        /// <summary>
        /// 解析当前系统主题对应的内置主题 Id。
        /// </summary>
        private string ResolveFollowSystemThemeId()
        {
            // Turns the watcher's IsSystemLight reading into a theme id through
            // FollowSystemThemePolicy.
            return FollowSystemThemePolicy.Resolve(_systemThemeWatcher.IsSystemLight);
        }

        /// <summary>
        /// Runs whenever the watcher reports a change. Events that arrive before initialization are
        /// ignored rather than triggering Initialize. FollowSystemThemePolicy decides whether
        /// anything must be reapplied; if so, ThemeId is set to the resolved id, applied against a
        /// clone of the old settings, and saved.
        /// </summary>
        private void OnSystemThemeChanged(object? sender, EventArgs e)
        {
            lock (SyncRoot)
            {
                if (!_initialized)
                    return;

                var systemIsLight = _systemThemeWatcher.IsSystemLight;
                if (!FollowSystemThemePolicy.ShouldReapplyOnSystemChange(
                        _config.FollowSystemTheme, _config.ThemeId, systemIsLight))
                {
                    return;
                }

                var previousConfig = CloneConfig(_config);
                _config.ThemeId = FollowSystemThemePolicy.Resolve(systemIsLight);
                ApplyConfigInternal(_config, previousConfig);
                SaveConfig(_config);
            }
        }

        /// <summary>
        /// A blank family is replaced by NormalizeConfig's default font list inside
        /// ApplyConfigInternal. SetFontFamily is called only if the string differs, compared
        /// ordinally, from the previous one.
        /// </summary>
        public void SaveAndApplyFontFamily(string fontFamily)
        {
            lock (SyncRoot)
            {
                EnsureInitialized();
                var previousConfig = CloneConfig(_config);
                _config.FontFamily = fontFamily;
                ApplyConfigInternal(_config, previousConfig);
                SaveConfig(_config);
            }
        }

        /// <summary>
        /// A scale that is zero, negative, NaN or infinite is reset to 1 by normalization, so
        /// SaveAndApplyFontScale(0) stores and applies 1. A change of 0.0001 or less is not pushed
        /// to ThemeManager, but the new value is still saved.
        /// </summary>
        public void SaveAndApplyFontScale(double fontScale)
        {
            lock (SyncRoot)
            {
                EnsureInitialized();
                var previousConfig = CloneConfig(_config);
                _config.FontScale = fontScale;
                ApplyConfigInternal(_config, previousConfig);
                SaveConfig(_config);
            }
        }

        /// <summary>登录左侧背景图片变化时触发。</summary>
        public event EventHandler? LoginLeftBgImageChanged;

        /// <summary>获取已保存的登录左侧背景图片绝对路径（空字符串 = 使用主题内置）。</summary>
        public string GetLoginLeftBgImagePath()
        {
            lock (SyncRoot)
            {
                EnsureInitialized();
                // A null stored path is returned as an empty string.
                return _config.LoginLeftBackgroundImagePath ?? string.Empty;
            }
        }

        /// <summary>保存登录左侧背景路径并立即通知监听方刷新。</summary>
        public void SaveLoginLeftBgImagePath(string path)
        {
            lock (SyncRoot)
            {
                EnsureInitialized();
                // A null path is stored as an empty string.
                _config.LoginLeftBackgroundImagePath = path ?? string.Empty;
                SaveConfig(_config);
            }
            // Raised after the lock is released, so handlers run without holding SyncRoot.
            LoginLeftBgImageChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>清除登录左侧背景自定义图片，恢复主题内置。</summary>
        public void ResetLoginLeftBgImagePath()
        {
            lock (SyncRoot)
            {
                EnsureInitialized();
                _config.LoginLeftBackgroundImagePath = string.Empty;
                SaveConfig(_config);
            }
            // Same notification as after saving, also raised outside the lock.
            LoginLeftBgImageChanged?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// Rescans the themes directory, then reapplies every setting with no previous config and
        /// saves, because the rescan may have reset ThemeId to "ThemeDark" if the current theme
        /// disappeared.
        /// </summary>
        public void ReloadCustomThemes()
        {
            lock (SyncRoot)
            {
                EnsureInitialized();
                ReloadCustomThemesInternal();
                ApplyConfigInternal(_config);
                SaveConfig(_config);
            }
        }

        /// <summary>
        /// Validates a package directory, copies it into the themes directory and reloads.
        /// Validation failures return false with a message for the user; exceptions thrown while
        /// copying or deleting are not caught here.
        /// </summary>
        public bool ImportThemePackage(string sourceDirectory, out string message)
        {
            lock (SyncRoot)
            {
                EnsureInitialized();
                if (string.IsNullOrWhiteSpace(sourceDirectory) || !Directory.Exists(sourceDirectory))
                {
                    message = "主题目录不存在。";
                    return false;
                }

                if (!TryReadManifest(sourceDirectory, out var manifest, out message))
                    return false;

                // A custom package may not reuse the id of a built-in theme, compared ignoring
                // case.
                if (ThemeManager.Current.RegisteredThemes.Any(t => t.IsBuiltIn && string.Equals(t.Id, manifest!.Id, StringComparison.OrdinalIgnoreCase)))
                {
                    message = $"主题 Id \"{manifest!.Id}\" 与内置主题冲突。";
                    return false;
                }

                var themesRoot = EnsureThemesRootDirectory();
                var sourceFullPath = Path.GetFullPath(sourceDirectory);
                // A package that already lies inside the themes directory is not copied; the
                // reload alone picks up its current contents.
                if (IsSubDirectory(themesRoot, sourceFullPath))
                {
                    ReloadCustomThemesInternal();
                    ApplyConfigInternal(_config);
                    SaveConfig(_config);
                    message = $"已刷新主题包 \"{manifest!.DisplayName}\"。";
                    return true;
                }

                // An existing package with the same Id (case-insensitive) is deleted from disk
                // once the new copy has been verified, so re-importing a theme replaces it rather
                // than producing a duplicate Id that ReloadCustomThemesInternal would skip.
                _customThemes.TryGetValue(manifest!.Id, out var existing);

                // Separators are trimmed first because Path.GetFileName of a path ending in a
                // separator returns an empty string, so "D:\pkgs\Ocean\" gives "Ocean". A path
                // with no name part falls back to the manifest Id.
                var targetName = Path.GetFileName(sourceFullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                if (string.IsNullOrWhiteSpace(targetName))
                    targetName = manifest!.Id;

                var targetDirectory = Path.Combine(themesRoot, targetName);
                // An existing folder with the same name is left alone, and the copy goes to that
                // name suffixed with the local time in yyyyMMddHHmmss form.
                if (Directory.Exists(targetDirectory))
                    targetDirectory = Path.Combine(themesRoot, $"{targetName}_{DateTime.Now:yyyyMMddHHmmss}");

                CopyDirectory(sourceFullPath, targetDirectory);
                // The copy is validated again at its new location. If that fails, the copy is
                // deleted and the message from this second read is returned.
                if (!TryReadManifest(targetDirectory, out _, out message))
                {
                    if (Directory.Exists(targetDirectory))
                        Directory.Delete(targetDirectory, recursive: true);
                    return false;
                }

                // The old package with the same Id is removed only after the new copy has passed
                // validation. Directory.Exists returns false for a null path, so when there is no
                // existing package nothing is deleted.
                if (Directory.Exists(existing?.PackageDirectory))
                    Directory.Delete(existing!.PackageDirectory, recursive: true);

                // The rescan registers the new package, and because the old folder is gone its Id
                // is no longer a duplicate.
                ReloadCustomThemesInternal();
                ApplyConfigInternal(_config);
                SaveConfig(_config);
                message = $"已导入主题包 \"{manifest.DisplayName}\"。";
                return true;
            }
        }

        /// <summary>
        /// Deletes the folder of a custom theme and reloads; built-in and unknown ids are refused.
        /// If the deleted theme was the current one, the rescan finds it no longer registered and
        /// resets ThemeId to "ThemeDark", which the following apply then switches to and saves.
        /// </summary>
        public bool DeleteCustomTheme(string themeId, out string message)
        {
            lock (SyncRoot)
            {
                EnsureInitialized();
                if (string.IsNullOrWhiteSpace(themeId))
                {
                    message = "未指定要删除的主题。";
                    return false;
                }

                if (!_customThemes.TryGetValue(themeId, out var manifest))
                {
                    message = "当前主题不是可删除的自定义主题。";
                    return false;
                }

                try
                {
                    if (Directory.Exists(manifest.PackageDirectory))
                        Directory.Delete(manifest.PackageDirectory, recursive: true);

                    ReloadCustomThemesInternal();
                    ApplyConfigInternal(_config);
                    SaveConfig(_config);
                    message = $"已删除主题 \"{manifest.DisplayName}\"。";
                    return true;
                }
                catch (Exception ex)
                {
                    // IO failures during deletion or the reload are reported through the message
                    // instead of being thrown.
                    message = $"删除主题失败：{ex.Message}";
                    return false;
                }
            }
        }

        /// <summary>保存语义 Token 引用覆盖（按当前主题隔离）</summary>
        public void SaveSemanticTokenRef(string tokenName, string? refKey)
        {
            // Blank token names are ignored. The reference is stored under the current theme, with
            // a null refKey kept as an empty string. It is then passed to both the metric and the
            // motion path, and each path acts only on names it recognizes; the metric path needs
            // the ".Reference" suffix.
            if (string.IsNullOrWhiteSpace(tokenName)) return;

            lock (SyncRoot)
            {
                EnsureInitialized();
                var themeRefs = GetOrCreateThemeSemanticRefs(_config.ThemeId);
                themeRefs[tokenName] = refKey ?? string.Empty;
                ApplyMetricReferenceOverride(tokenName, refKey);
                ApplyMotionReferenceOverride(tokenName, refKey ?? string.Empty);
                SaveConfig(_config);
            }
        }

        /// <summary>恢复语义 Token 到默认值（删除当前主题的自定义覆盖）</summary>
        public void ResetSemanticTokenRef(string tokenName)
        {
            // Nothing is reset or saved unless the current theme had a stored reference for this
            // token.
            if (string.IsNullOrWhiteSpace(tokenName)) return;

            lock (SyncRoot)
            {
                EnsureInitialized();
                if (_config.ThemeSemanticTokenRefOverrides.TryGetValue(_config.ThemeId, out var themeRefs))
                {
                    if (themeRefs.Remove(tokenName))
                    {
                        // Resetting a metric reference removes the metric override of the target
                        // key as a whole, including a value that was set directly through
                        // SaveMetricOverride.
                        ResetMetricReferenceOverride(tokenName);
                        ResetMotionReferenceOverride(tokenName);
                        SaveConfig(_config);
                    }
                }
            }
        }

        public IReadOnlyDictionary<string, string> GetSemanticTokenRefs()
        {
            lock (SyncRoot)
            {
                EnsureInitialized();
                // Returns the stored dictionary of the current theme itself, not a copy. When the
                // theme has none, the result is a new empty dictionary that is not stored.
                if (_config.ThemeSemanticTokenRefOverrides.TryGetValue(_config.ThemeId, out var refs))
                    return refs;
                return new Dictionary<string, string>();
            }
        }

        public bool HasColorOverride(string colorKey)
        {
            lock (SyncRoot)
            {
                EnsureInitialized();
                // Looks only in the current theme's color map.
                return _config.ThemeColorTokenOverrides.TryGetValue(_config.ThemeId, out var themeOverrides)
                    && themeOverrides.ContainsKey(colorKey);
            }
        }

        #region Private Helpers

        /// <summary>
        /// Creates and stores an empty case-insensitive map on first use, so writes through the
        /// returned map land in _config.
        /// </summary>
        private Dictionary<string, AppearanceColorTokenOverride> GetOrCreateThemeColorOverrides(string themeId)
        {
            if (!_config.ThemeColorTokenOverrides.TryGetValue(themeId, out var overrides))
            {
                overrides = new Dictionary<string, AppearanceColorTokenOverride>(StringComparer.OrdinalIgnoreCase);
                _config.ThemeColorTokenOverrides[themeId] = overrides;
            }
            return overrides;
        }

        /// <summary>
        /// Same get-or-create pattern, for the semantic reference maps.
        /// </summary>
        private Dictionary<string, string> GetOrCreateThemeSemanticRefs(string themeId)
        {
            if (!_config.ThemeSemanticTokenRefOverrides.TryGetValue(themeId, out var refs))
            {
                refs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                _config.ThemeSemanticTokenRefOverrides[themeId] = refs;
            }
            return refs;
        }

        private void EnsureInitialized()
        {
            // Relies on the lock being reentrant, because callers already hold SyncRoot when
            // Initialize takes it again.
            if (!_initialized)
                Initialize();
        }

        /// <summary>
        /// Rebuilds the custom theme set from disk. Every non-built-in theme is first unregistered,
        /// then each theme.json found at any depth under the themes root is validated and
        /// registered.
        /// </summary>
        private void ReloadCustomThemesInternal()
        {
            // ToArray snapshots the list so themes can be removed while it is being walked.
            foreach (var theme in ThemeManager.Current.RegisteredThemes.Where(x => !x.IsBuiltIn).ToArray())
                ThemeManager.Current.RemoveTheme(theme.Id);

            _customThemes.Clear();

            var themesRoot = EnsureThemesRootDirectory();
            if (!Directory.Exists(themesRoot))
                return;

            foreach (var manifestFile in Directory.GetFiles(themesRoot, "theme.json", SearchOption.AllDirectories))
            {
                var manifest = JsonHelper.ReadJsonFileData<CustomThemeManifest>(manifestFile, out var success);
                // A manifest that fails to parse, or that lacks an Id or a ResourceFile, is
                // skipped.
                if (!success || manifest == null || string.IsNullOrWhiteSpace(manifest.Id) || string.IsNullOrWhiteSpace(manifest.ResourceFile))
                    continue;

                // ManifestPath and PackageDirectory are filled in from where the file was found,
                // before the resource file check.
                manifest.ManifestPath = manifestFile;
                manifest.PackageDirectory = Path.GetDirectoryName(manifestFile) ?? string.Empty;
                if (string.IsNullOrWhiteSpace(manifest.PackageDirectory) || !File.Exists(manifest.ResourcePath))
                    continue;

                // When several manifests share an Id, the one the directory scan returns first
                // wins; Directory.GetFiles does not guarantee any order.
                if (_customThemes.ContainsKey(manifest.Id))
                    continue;

                // Variant strings other than Light or Dark map to ThemeVariant.Default, and a
                // blank display name falls back to the Id.
                var themeVariant = ParseThemeVariant(manifest.ThemeVariant);
                var definition = new ThemeDefinition(
                    manifest.Id,
                    string.IsNullOrWhiteSpace(manifest.DisplayName) ? manifest.Id : manifest.DisplayName,
                    new Uri(Path.GetFullPath(manifest.ResourcePath)),
                    themeVariant,
                    isBuiltIn: false);

                // Only themes that ThemeManager accepts are recorded, so _customThemes matches the
                // registered custom themes.
                if (!ThemeManager.Current.RegisterTheme(definition))
                    continue;

                _customThemes.Add(manifest.Id, manifest);
            }

            // If the configured theme is now neither custom nor registered, compared ignoring
            // case, ThemeId falls back to "ThemeDark". This happens, for example, after the folder
            // of the current custom theme was deleted.
            if (!_customThemes.ContainsKey(_config.ThemeId) && ThemeManager.Current.RegisteredThemes.All(t => !string.Equals(t.Id, _config.ThemeId, StringComparison.OrdinalIgnoreCase)))
                _config.ThemeId = "ThemeDark";
        }

        /// <summary>
        /// With previousConfig null, every step applies unconditionally. Otherwise each group is
        /// compared with the old settings and only the differences reach ThemeManager. config is
        /// normalized in place, so changes made here, such as the ThemeId derived from the system
        /// or the "ThemeDark" fallback, end up in the object the caller saves next.
        /// </summary>
        private void ApplyConfigInternal(AppearanceSettingsConfig config, AppearanceSettingsConfig? previousConfig = null)
        {
            config = NormalizeConfig(config);

            // 跟随系统主题：开启时由系统推导本次生效主题，并感知后续系统切换。
            if (config.FollowSystemTheme)
            {
                config.ThemeId = ResolveFollowSystemThemeId();
                _systemThemeWatcher.Start();
            }
            else
            {
                _systemThemeWatcher.Stop();
            }

            // All of the ThemeManager calls below run inside one DeferNotifications scope, which
            // is disposed when the method returns.
            using var deferred = ThemeManager.Current.DeferNotifications();

            // SetTheme is attempted only when there is no previous config or the theme id changed.
            // If it returns false, "ThemeDark" is set and recorded instead.
            if ((previousConfig == null || !string.Equals(previousConfig.ThemeId, config.ThemeId, StringComparison.OrdinalIgnoreCase)) && !ThemeManager.Current.SetTheme(config.ThemeId))
            {
                ThemeManager.Current.SetTheme("ThemeDark");
                config.ThemeId = "ThemeDark";
            }

            if (previousConfig == null || !string.Equals(previousConfig.FontFamily, config.FontFamily, StringComparison.Ordinal))
                ThemeManager.Current.SetFontFamily(config.FontFamily);

            // Scale changes of 0.0001 or less count as unchanged.
            if (previousConfig == null || Math.Abs(previousConfig.FontScale - config.FontScale) > 0.0001)
                ThemeManager.Current.SetFontScale(config.FontScale);

            // Whenever this map changes, the base font sizes are reset and every override is
            // reapplied, so a removed override returns to its default. Sorting by key keeps the
            // order stable.
            if (previousConfig == null || !DoubleDictionaryEquals(previousConfig.FontSizeOverrides, config.FontSizeOverrides))
            {
                ThemeManager.Current.ResetBaseFontSizes();
                foreach (var (resourceKey, value) in config.FontSizeOverrides.OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase))
                    ThemeManager.Current.SetBaseFontSize(resourceKey, value);
            }

            // Order matters here: metric overrides are written to base font sizes after
            // FontSizeOverrides, so for an alias both touch, the metric wins. With
            // FontSizeOverrides holding FontKeys.Normal at 14 and a metric "font-size.md" at 16,
            // Normal ends up at 16.
            ApplyMetricOverrides(previousConfig?.MetricTokenOverrides, config.MetricTokenOverrides);
            ApplyFontFamilyTokenOverrides(previousConfig?.FontFamilyTokenOverrides, config.FontFamilyTokenOverrides);
            // Runs even when no metric changed, because ResetBaseFontSizes above may have cleared
            // sizes that the metric overrides had set.
            ApplyExistingFontSizeMetricOverrides(config.MetricTokenOverrides);
            // Reads the reference maps from _config rather than config; every caller passes
            // _config, so the two are the same object.
            ApplyMetricReferenceOverrides(config.ThemeId);
            ApplyMotionReferenceOverrides(previousConfig, config);

            // Color overrides are stored per theme, so the old theme's map is compared with the
            // current theme's map. Switching from a theme that overrode key X to one that does not
            // removes X. A key with the same value and brush key in both themes is not reapplied.
            var previousThemeId = previousConfig?.ThemeId ?? config.ThemeId;
            var currentThemeId = config.ThemeId;
            Dictionary<string, AppearanceColorTokenOverride>? previousThemeOverrides = null;
            // TryGetValue leaves previousThemeOverrides null when there is no entry, and
            // ApplyColorOverrides treats null as empty.
            previousConfig?.ThemeColorTokenOverrides.TryGetValue(previousThemeId, out previousThemeOverrides);
            config.ThemeColorTokenOverrides.TryGetValue(currentThemeId, out var currentThemeOverrides);
            ApplyColorOverrides(previousThemeOverrides, currentThemeOverrides);
        }

        /// <summary>
        /// Null counts as empty, the counts must match, and each value must agree within 0.0001,
        /// with keys looked up through right's comparer. {a:1.0} and {a:1.00005} are equal, while
        /// {a:1.0} and {a:1.0, b:2} are not.
        /// </summary>
        private static bool DoubleDictionaryEquals(Dictionary<string, double> left, Dictionary<string, double> right)
        {
            if (ReferenceEquals(left, right))
                return true;

            left ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            right ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            if (left.Count != right.Count)
                return false;

            foreach (var item in left)
            {
                if (!right.TryGetValue(item.Key, out var value) || Math.Abs(item.Value - value) > 0.0001)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Keys that were present before but are gone now are removed from ThemeManager, together
        /// with their aliased base font sizes. New keys, and values that changed by more than
        /// 0.0001, are set in key order.
        /// </summary>
        private void ApplyMetricOverrides(Dictionary<string, double>? previous, Dictionary<string, double> current)
        {
            previous ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            current ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

            // Except compares ignoring case, and ToArray builds the whole list before ThemeManager
            // is changed.
            foreach (var removedKey in previous.Keys.Except(current.Keys, StringComparer.OrdinalIgnoreCase).ToArray())
            {
                ThemeManager.Current.RemoveTokenOverride(removedKey);
                ResetFontSizeMetricOverride(removedKey);
            }

            foreach (var item in current.OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase))
            {
                if (!previous.TryGetValue(item.Key, out var value) || Math.Abs(value - item.Value) > 0.0001)
                {
                    ThemeManager.Current.SetMetricToken(item.Key, item.Value);
                    ApplyFontSizeMetricOverride(item.Key, item.Value);
                }
            }
        }

        /// <summary>
        /// Same comparison as ApplyMetricOverrides, for font family tokens. Values are compared
        /// ordinally, so a change in letter case alone is reapplied.
        /// </summary>
        private static void ApplyFontFamilyTokenOverrides(Dictionary<string, string>? previous, Dictionary<string, string> current)
        {
            previous ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            current ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var removedKey in previous.Keys.Except(current.Keys, StringComparer.OrdinalIgnoreCase).ToArray())
                ThemeManager.Current.RemoveTokenOverride(removedKey);

            foreach (var item in current.OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase))
            {
                if (!previous.TryGetValue(item.Key, out var value) || !string.Equals(value, item.Value, StringComparison.Ordinal))
                    ThemeManager.Current.SetFontFamilyToken(item.Key, item.Value);
            }
        }

        private static void ApplyFontSizeMetricOverride(string resourceKey, double value)
        {
            // Keys with no aliases yield nothing, so metrics that are not font sizes never touch
            // base font sizes.
            foreach (var alias in GetFontSizeAliases(resourceKey))
                ThemeManager.Current.SetBaseFontSize(alias, value);
        }

        private static void ApplyExistingFontSizeMetricOverrides(Dictionary<string, double> metricOverrides)
        {
            // Reapplies base font sizes for every metric override, unconditionally and in key
            // order.
            foreach (var item in metricOverrides.OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase))
                ApplyFontSizeMetricOverride(item.Key, item.Value);
        }

        /// <summary>
        /// Re-resolves every stored reference of the given theme. ApplyMetricReferenceOverride
        /// ignores names without the ".Reference" suffix and references that cannot be resolved.
        /// </summary>
        private void ApplyMetricReferenceOverrides(string themeId)
        {
            if (!_config.ThemeSemanticTokenRefOverrides.TryGetValue(themeId, out var themeRefs))
                return;

            foreach (var item in themeRefs)
                ApplyMetricReferenceOverride(item.Key, item.Value);
        }

        /// <summary>
        /// Motion references of the old theme that the current theme lacks are removed. Every
        /// current reference is then passed to ApplyMotionReferenceOverride, which ignores names
        /// that are not motion references.
        /// </summary>
        private void ApplyMotionReferenceOverrides(AppearanceSettingsConfig? previousConfig, AppearanceSettingsConfig config)
        {
            var previousThemeId = previousConfig?.ThemeId ?? config.ThemeId;
            var previousRefs = GetThemeSemanticRefs(previousConfig, previousThemeId);
            var currentRefs = GetThemeSemanticRefs(config, config.ThemeId);
            foreach (var removedKey in previousRefs.Keys)
            {
                if (MotionTokenKeys.IsMotionReferenceKey(removedKey) && !currentRefs.ContainsKey(removedKey))
                    ThemeManager.Current.RemoveTokenOverride(removedKey);
            }

            foreach (var item in currentRefs)
                ApplyMotionReferenceOverride(item.Key, item.Value);
        }

        private static Dictionary<string, string> GetThemeSemanticRefs(AppearanceSettingsConfig? config, string themeId)
        {
            // Returns a fresh empty map for a null config, a blank id or a theme without
            // references, so callers can enumerate the result without null checks.
            if (config == null || string.IsNullOrWhiteSpace(themeId) || !config.ThemeSemanticTokenRefOverrides.TryGetValue(themeId, out var themeRefs))
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            return themeRefs;
        }

        private static void ApplyMotionReferenceOverride(string tokenName, string refKey)
        {
            if (!MotionTokenKeys.IsMotionReferenceKey(tokenName))
                return;

            // A blank reference removes the token override instead of setting an empty string.
            if (string.IsNullOrWhiteSpace(refKey))
                ThemeManager.Current.RemoveTokenOverride(tokenName);
            else
                ThemeManager.Current.SetStringToken(tokenName, refKey);
        }

        private static void ResetMotionReferenceOverride(string tokenName)
        {
            if (MotionTokenKeys.IsMotionReferenceKey(tokenName))
                ThemeManager.Current.RemoveTokenOverride(tokenName);
        }

        private void ApplyMetricReferenceOverridesForReference(string refKey)
        {
            // Called after the metric refKey has changed: every reference of the current theme
            // whose target equals refKey, ignoring case, is resolved again. With refs
            // {"font-size.md.Reference": "font-size.lg"}, saving "font-size.lg" re-resolves that
            // entry and writes the result to "font-size.md".
            if (string.IsNullOrWhiteSpace(refKey)
                || !_config.ThemeSemanticTokenRefOverrides.TryGetValue(_config.ThemeId, out var themeRefs))
                return;

            foreach (var item in themeRefs)
            {
                if (string.Equals(item.Value, refKey, StringComparison.OrdinalIgnoreCase))
                    ApplyMetricReferenceOverride(item.Key, item.Value);
            }
        }

        private void ApplyMetricReferenceOverride(string tokenName, string? refKey)
        {
            if (!TryResolveMetricReference(tokenName, refKey, out var resourceKey, out var value))
                return;

            // The resolved value is also stored as a plain metric override, so it is saved and
            // reapplied like one.
            _config.MetricTokenOverrides[resourceKey] = value;
            ThemeManager.Current.SetMetricToken(resourceKey, value);
            ApplyFontSizeMetricOverride(resourceKey, value);
        }

        private void ResetMetricReferenceOverride(string tokenName)
        {
            // Removes the metric override derived from the reference and resets the aliased base
            // font sizes.
            if (!TryGetMetricReferenceResourceKey(tokenName, out var resourceKey))
                return;

            _config.MetricTokenOverrides.Remove(resourceKey);
            ThemeManager.Current.RemoveTokenOverride(resourceKey);
            ResetFontSizeMetricOverride(resourceKey);
        }

        private static bool TryResolveMetricReference(string tokenName, string? refKey, out string resourceKey, out double value)
        {
            resourceKey = string.Empty;
            value = 0;
            // Fails unless the name carries the suffix, refKey is non-blank, and
            // ResourceMap.TryFindResource yields a finite value of at least zero. Zero is
            // accepted.
            if (!TryGetMetricReferenceResourceKey(tokenName, out resourceKey)
                || string.IsNullOrWhiteSpace(refKey)
                || !ResourceMap.TryFindResource(refKey, out value)
                || double.IsNaN(value)
                || double.IsInfinity(value)
                || value < 0)
            {
                return false;
            }

            return true;
        }

        private static bool TryGetMetricReferenceResourceKey(string tokenName, out string resourceKey)
        {
            resourceKey = string.Empty;
            // The suffix is matched ignoring case, so "font-size.md.REFERENCE" gives
            // "font-size.md". The name ".Reference" alone leaves a blank key and fails.
            if (string.IsNullOrWhiteSpace(tokenName)
                || !tokenName.EndsWith(MetricReferenceSuffix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            resourceKey = tokenName[..^MetricReferenceSuffix.Length];
            return !string.IsNullOrWhiteSpace(resourceKey);
        }

        private static void ResetFontSizeMetricOverride(string resourceKey)
        {
            foreach (var alias in GetFontSizeAliases(resourceKey))
                ThemeManager.Current.ResetBaseFontSize(alias);
        }

        /// <summary>
        /// Semantic "font-size.*" keys map to one or two FontKeys entries, for example
        /// "font-size.md" to Small and Normal. A FontKeys name maps to itself, and any other key
        /// maps to nothing. The semantic names are checked first.
        /// </summary>
        private static IEnumerable<string> GetFontSizeAliases(string resourceKey)
        {
            if (string.Equals(resourceKey, "font-size.xs", StringComparison.OrdinalIgnoreCase))
                return new[] { FontKeys.Smallest };
            if (string.Equals(resourceKey, "font-size.sm", StringComparison.OrdinalIgnoreCase))
                return new[] { FontKeys.Smaller };
            if (string.Equals(resourceKey, "font-size.md", StringComparison.OrdinalIgnoreCase))
                return new[] { FontKeys.Small, FontKeys.Normal };
            if (string.Equals(resourceKey, "font-size.lg", StringComparison.OrdinalIgnoreCase))
                return new[] { FontKeys.Big, FontKeys.Bigger };
            if (string.Equals(resourceKey, "font-size.display", StringComparison.OrdinalIgnoreCase))
                return new[] { FontKeys.Biggest };

            if (string.Equals(resourceKey, FontKeys.Smallest, StringComparison.OrdinalIgnoreCase))
                return new[] { FontKeys.Smallest };
            if (string.Equals(resourceKey, FontKeys.Micro, StringComparison.OrdinalIgnoreCase))
                return new[] { FontKeys.Micro };
            if (string.Equals(resourceKey, FontKeys.Smaller, StringComparison.OrdinalIgnoreCase))
                return new[] { FontKeys.Smaller };
            if (string.Equals(resourceKey, FontKeys.Small, StringComparison.OrdinalIgnoreCase))
                return new[] { FontKeys.Small };
            if (string.Equals(resourceKey, FontKeys.Normal, StringComparison.OrdinalIgnoreCase))
                return new[] { FontKeys.Normal };
            if (string.Equals(resourceKey, FontKeys.Medium, StringComparison.OrdinalIgnoreCase))
                return new[] { FontKeys.Medium };
            if (string.Equals(resourceKey, FontKeys.Big, StringComparison.OrdinalIgnoreCase))
                return new[] { FontKeys.Big };
            if (string.Equals(resourceKey, FontKeys.Large, StringComparison.OrdinalIgnoreCase))
                return new[] { FontKeys.Large };
            if (string.Equals(resourceKey, FontKeys.Bigger, StringComparison.OrdinalIgnoreCase))
                return new[] { FontKeys.Bigger };
            if (string.Equals(resourceKey, FontKeys.Biggest, StringComparison.OrdinalIgnoreCase))
                return new[] { FontKeys.Biggest };

            return Array.Empty<string>();
        }

        /// <summary>
        /// Works in two passes. The first removes overrides whose key has disappeared. The second
        /// sets new keys and keys whose color value or brush key changed, both compared ignoring
        /// case. Null or blank current entries are skipped, and a value that Color.Parse rejects is
        /// ignored.
        /// </summary>
        private void ApplyColorOverrides(Dictionary<string, AppearanceColorTokenOverride>? previous, Dictionary<string, AppearanceColorTokenOverride>? current)
        {
            previous ??= new Dictionary<string, AppearanceColorTokenOverride>(StringComparer.OrdinalIgnoreCase);
            current ??= new Dictionary<string, AppearanceColorTokenOverride>(StringComparer.OrdinalIgnoreCase);

            // Remove overrides that no longer exist
            foreach (var kvp in previous)
            {
                var colorKey = kvp.Key;
                var previousItem = kvp.Value;
                if (!current.ContainsKey(colorKey))
                {
                    // The removal uses the entry's ResourceKey, or the color key when it has none,
                    // the same key the apply path used to set it.
                    var resourceKey = string.IsNullOrEmpty(previousItem?.ResourceKey) ? colorKey : previousItem!.ResourceKey;
                    ThemeManager.Current.RemoveColorTokenOverride(resourceKey, previousItem?.BrushKey);
                }
            }

            // Apply new or changed overrides
            foreach (var kvp in current.OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase))
            {
                var colorKey = kvp.Key;
                var currentItem = kvp.Value;
                if (currentItem == null || string.IsNullOrWhiteSpace(currentItem.ColorValue))
                    continue;

                if (previous.TryGetValue(colorKey, out var previousItem))
                {
                    // Only a different color value or brush key leads to SetColorToken; an
                    // unchanged entry is not reapplied.
                    if (!string.Equals(previousItem.ColorValue, currentItem.ColorValue, StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(previousItem.BrushKey, currentItem.BrushKey, StringComparison.OrdinalIgnoreCase))
                    {
                        var resourceKey = string.IsNullOrEmpty(currentItem.ResourceKey) ? colorKey : currentItem.ResourceKey;
                        try
                        {
                            ThemeManager.Current.SetColorToken(resourceKey, Avalonia.Media.Color.Parse(currentItem.ColorValue), currentItem.BrushKey);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                else
                {
                    var resourceKey = string.IsNullOrEmpty(currentItem.ResourceKey) ? colorKey : currentItem.ResourceKey;
                    try
                    {
                        ThemeManager.Current.SetColorToken(resourceKey, Avalonia.Media.Color.Parse(currentItem.ColorValue), currentItem.BrushKey);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        private AppearanceSettingsConfig LoadConfig()
        {
            // A missing or unreadable file yields normalized defaults, which are not written to
            // disk until the next save.
            if (File.Exists(SettingsFilePath))
            {
                var config = JsonHelper.ReadJsonFileData<AppearanceSettingsConfig>(SettingsFilePath, out var success);
                if (success && config != null)
                    return NormalizeConfig(config);
            }

            return NormalizeConfig(new AppearanceSettingsConfig());
        }

        private void SaveConfig(AppearanceSettingsConfig config)
        {
            // Creates the settings directory first. If Path.GetDirectoryName returns null,
            // AppPaths.ConfigDir is created instead.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFilePath) ?? AppPaths.ConfigDir);
            JsonHelper.SaveJsonFile(config, SettingsFilePath);
        }

        private static AppearanceSettingsConfig CloneConfig(AppearanceSettingsConfig config)
        {
            // If the clone comes back null, a default config is used instead.
            return JsonHelper.DeepClone(config) ?? new AppearanceSettingsConfig();
        }

        /// <summary>
        /// Changes and returns the same instance, creating a new one only for null. A blank theme
        /// or font family gets a default, and a bad font scale becomes 1. Each override map is
        /// rebuilt with a case-insensitive comparer, dropping blank keys and invalid values; metric
        /// values may be 0, but base font sizes must be above 0.
        /// </summary>
        private static AppearanceSettingsConfig NormalizeConfig(AppearanceSettingsConfig? config)
        {
            if (config == null)
                config = new AppearanceSettingsConfig();

            if (string.IsNullOrWhiteSpace(config.ThemeId))
                config.ThemeId = "ThemeDark";

            if (string.IsNullOrWhiteSpace(config.FontFamily))
                config.FontFamily = "PingFang SC, Hiragino Sans GB, Arial Unicode MS, Microsoft YaHei UI, Microsoft YaHei, Noto Sans CJK SC, Source Han Sans SC, Segoe UI, Helvetica Neue, Arial, sans-serif";

            if (double.IsNaN(config.FontScale) || double.IsInfinity(config.FontScale) || config.FontScale <= 0)
                config.FontScale = 1;

            // ToDictionary with this comparer throws if two incoming keys differ only by case.
            config.MetricTokenOverrides = config.MetricTokenOverrides?
                .Where(item => !string.IsNullOrWhiteSpace(item.Key)
                    && !double.IsNaN(item.Value)
                    && !double.IsInfinity(item.Value)
                    && item.Value >= 0)
                .ToDictionary(item => item.Key, item => item.Value, StringComparer.OrdinalIgnoreCase)
                ?? new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

            config.FontSizeOverrides = config.FontSizeOverrides?
                .Where(item => !string.IsNullOrWhiteSpace(item.Key)
                    && !double.IsNaN(item.Value)
                    && !double.IsInfinity(item.Value)
                    && item.Value > 0)
                .ToDictionary(item => item.Key, item => item.Value, StringComparer.OrdinalIgnoreCase)
                ?? new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

            config.FontFamilyTokenOverrides = config.FontFamilyTokenOverrides?
                .Where(item => !string.IsNullOrWhiteSpace(item.Key)
                    && !string.IsNullOrWhiteSpace(item.Value))
                .ToDictionary(item => item.Key, item => item.Value, StringComparer.OrdinalIgnoreCase)
                ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (config.ThemeColorTokenOverrides == null)
                config.ThemeColorTokenOverrides = new Dictionary<string, Dictionary<string, AppearanceColorTokenOverride>>();

            // ToArray snapshots the theme ids before each theme's map is replaced.
            foreach (var themeId in config.ThemeColorTokenOverrides.Keys.ToArray())
            {
                // Each theme's map is rebuilt. Entries without a key or color value are dropped
                // and brush keys are normalized, and the result then goes through the legacy key
                // remap below.
                config.ThemeColorTokenOverrides[themeId] = config.ThemeColorTokenOverrides[themeId]?
                    .Where(item => !string.IsNullOrWhiteSpace(item.Key)
                        && item.Value != null
                        && !string.IsNullOrWhiteSpace(item.Value.ColorValue))
                    .ToDictionary(
                        item => item.Key,
                        item => new AppearanceColorTokenOverride
                        {
                            BrushKey = LegacyBrushKeyNormalizer.Normalize(item.Value!.BrushKey, LegacyBrushUsageContext.Default)!,
                            ColorValue = item.Value.ColorValue,
                            ResourceKey = item.Value.ResourceKey,
                        },
                        StringComparer.OrdinalIgnoreCase)
                    ?? new Dictionary<string, AppearanceColorTokenOverride>(StringComparer.OrdinalIgnoreCase);
                NormalizeLegacyNeutralSolidOverrides(config.ThemeColorTokenOverrides[themeId]);
            }

            if (config.ThemeSemanticTokenRefOverrides == null)
                config.ThemeSemanticTokenRefOverrides = new Dictionary<string, Dictionary<string, string>>();

            // References with a blank target are dropped here, so an empty reference saved by
            // SaveSemanticTokenRef disappears at the next normalization.
            foreach (var themeId in config.ThemeSemanticTokenRefOverrides.Keys.ToArray())
            {
                config.ThemeSemanticTokenRefOverrides[themeId] = config.ThemeSemanticTokenRefOverrides[themeId]?
                    .Where(item => !string.IsNullOrWhiteSpace(item.Key) && !string.IsNullOrWhiteSpace(item.Value))
                    .ToDictionary(item => item.Key, item => item.Value, StringComparer.OrdinalIgnoreCase)
                    ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            return config;
        }

        private static void NormalizeLegacyNeutralSolidOverrides(Dictionary<string, AppearanceColorTokenOverride> overrides)
        {
            // For each table row, an entry under the normalized key that equals the row default is
            // dropped. An entry under the legacy key is always removed. It moves to the normalized
            // key, taking the row's brush key if it had none, unless it equals the default or the
            // normalized key already has an entry. For example, a "color_neutral_solid_000"
            // override with another value and no brush key becomes a "color_gray12" override with
            // brush key "Brush.Neutral1".
            foreach (var item in LegacyNeutralSolidOverrides)
            {
                var legacyKey = item.LegacyKey;
                var normalizedKey = item.NormalizedKey;
                var semanticBrushKey = item.SemanticBrushKey;
                var defaultValue = item.DefaultValue;

                if (overrides.TryGetValue(normalizedKey, out var existingNormalized)
                    && IsSameColorValue(existingNormalized.ColorValue, defaultValue))
                {
                    overrides.Remove(normalizedKey);
                }

                if (!overrides.TryGetValue(legacyKey, out var existingLegacy))
                    continue;

                overrides.Remove(legacyKey);
                if (IsSameColorValue(existingLegacy.ColorValue, defaultValue)
                    || overrides.ContainsKey(normalizedKey))
                {
                    continue;
                }

                overrides[normalizedKey] = new AppearanceColorTokenOverride
                {
                    BrushKey = string.IsNullOrWhiteSpace(existingLegacy.BrushKey) ? semanticBrushKey : existingLegacy.BrushKey,
                    ColorValue = existingLegacy.ColorValue,
                    ResourceKey = existingLegacy.ResourceKey,
                };
            }
        }

        private static bool IsSameColorValue(string? left, string? right)
        {
            // Trims both sides and ignores case, so " #ff00aa00" equals "#FF00AA00"; two nulls
            // also count as equal.
            return string.Equals(left?.Trim(), right?.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private static ThemeVariant ParseThemeVariant(string? themeVariant)
        {
            // Compared ignoring case; anything other than Light or Dark, null included, gives
            // ThemeVariant.Default.
            if (string.Equals(themeVariant, "Light", StringComparison.OrdinalIgnoreCase))
                return ThemeVariant.Light;
            if (string.Equals(themeVariant, "Dark", StringComparison.OrdinalIgnoreCase))
                return ThemeVariant.Dark;
            return ThemeVariant.Default;
        }

        /// <summary>导出当前主题 Token 偏移为预设（仅包含标量/字符串类型，Brush 已拆分为 BrushKey + ColorValue）。</summary>
        public TokenPresetFile ExportTokenPreset(string name)
        {
            lock (SyncRoot)
            {
                EnsureInitialized();
                // Metric overrides are copied as a whole because they are not stored per theme.
                // References and colors come only from the current theme's maps, and each brush
                // key is normalized as it is written out.
                var themeId = _config.ThemeId;
                var preset = new TokenPresetFile
                {
                    Name = name ?? string.Empty,
                    ThemeId = themeId,
                    MetricTokens = new Dictionary<string, double>(_config.MetricTokenOverrides, StringComparer.OrdinalIgnoreCase),
                    SemanticRefs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                    ColorTokens = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                    ColorBrushKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                };

                if (_config.ThemeSemanticTokenRefOverrides.TryGetValue(themeId, out var themeRefs))
                {
                    foreach (var pair in themeRefs)
                    {
                        preset.SemanticRefs[pair.Key] = pair.Value;
                    }
                }

                if (_config.ThemeColorTokenOverrides.TryGetValue(themeId, out var themeColors))
                {
                    foreach (var pair in themeColors)
                    {
                        var colorKey = pair.Key;
                        var item = pair.Value;
                        preset.ColorTokens[colorKey] = item.ColorValue;
                        preset.ColorBrushKeys[colorKey] = LegacyBrushKeyNormalizer.Normalize(item.BrushKey, LegacyBrushUsageContext.Default)!;
                    }
                }

                return preset;
            }
        }

        /// <summary>将预设应用到当前选中主题（叠加到现有覆盖，不覆盖其他主题的数据）。</summary>
        public bool ImportTokenPreset(TokenPresetFile preset, out string message)
        {
            // A null preset fails before the lock is taken; for any other preset the method
            // returns true.
            if (preset == null)
            {
                message = "preset 不能为空。";
                return false;
            }

            lock (SyncRoot)
            {
                EnsureInitialized();
                preset = NormalizeTokenPreset(preset!);
                if (preset.MetricTokens?.Count > 0)
                {
                    foreach (var pair in preset.MetricTokens)
                    {
                        var resourceKey = pair.Key;
                        var value = pair.Value;
                        // Unlike SaveMetricOverride, this skips zero as well as blank keys, NaN
                        // and infinities. Accepted values are stored in the settings shared by all
                        // themes and applied at once.
                        if (string.IsNullOrWhiteSpace(resourceKey) || double.IsNaN(value) || double.IsInfinity(value) || value <= 0)
                            continue;

                        _config.MetricTokenOverrides[resourceKey] = value;
                        ThemeManager.Current.SetMetricToken(resourceKey, value);
                        ApplyFontSizeMetricOverride(resourceKey, value);
                    }
                }

                // References and colors go to the preset's theme, or to the current theme when the
                // preset names none.
                var themeId = string.IsNullOrWhiteSpace(preset.ThemeId)
                    ? _config.ThemeId
                    : preset.ThemeId;

                if (preset.SemanticRefs?.Count > 0)
                {
                    // References are only stored here, not applied; they take effect when
                    // ApplyConfigInternal next runs with that theme current.
                    var themeRefs = GetOrCreateThemeSemanticRefs(themeId);
                    foreach (var pair in preset.SemanticRefs)
                    {
                        var key = pair.Key;
                        var refName = pair.Value;
                        if (!string.IsNullOrWhiteSpace(key))
                            themeRefs[key] = refName ?? string.Empty;
                    }
                }

                if (preset.ColorTokens?.Count > 0)
                {
                    // Colors are stored and also set in ThemeManager at once, inside a
                    // DeferNotifications scope that ends with this block. A missing brush key
                    // reaches the normalizer as null, or as an empty string when there is no brush
                    // key map.
                    var themeColors = GetOrCreateThemeColorOverrides(themeId);
                    using var deferred = ThemeManager.Current.DeferNotifications();
                    foreach (var pair in preset.ColorTokens)
                    {
                        var colorKey = pair.Key;
                        var colorValue = pair.Value;
                        if (string.IsNullOrWhiteSpace(colorKey) || string.IsNullOrWhiteSpace(colorValue))
                            continue;

                        var brushKey = string.Empty;
                        if (preset.ColorBrushKeys != null)
                            preset.ColorBrushKeys.TryGetValue(colorKey, out brushKey);

                        brushKey = LegacyBrushKeyNormalizer.Normalize(brushKey, LegacyBrushUsageContext.Default)!;
                        themeColors[colorKey] = new AppearanceColorTokenOverride
                        {
                            ColorValue = colorValue,
                            BrushKey = brushKey,
                        };

                        try
                        {
                            ThemeManager.Current.SetColorToken(colorKey, Avalonia.Media.Color.Parse(colorValue), brushKey);
                        }
                        catch
                        {
                            // 忽略非法色值，继续处理其余项
                        }
                    }
                }

                // The settings are saved once at the end, even when the preset contained nothing
                // usable.
                SaveConfig(_config);
                message = $"已导入预设 \"{preset.Name}\"。";
                return true;
            }
        }

        public bool SaveTokenPresetToFile(TokenPresetFile preset, string filePath, out string message)
        {
            // Writes a preset as JSON after creating its parent directory; errors are returned as
            // a message instead of being thrown.
            if (preset == null || string.IsNullOrWhiteSpace(filePath))
            {
                message = "参数无效。";
                return false;
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(filePath) ?? AppPaths.ConfigDir);
                JsonHelper.SaveJsonFile(preset, filePath);
                message = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                message = $"保存失败：{ex.Message}";
                return false;
            }
        }

        public bool LoadTokenPresetFromFile(string filePath, out TokenPresetFile? preset, out string message)
        {
            // Reads and normalizes a preset without applying it; pass the result to
            // ImportTokenPreset to use it.
            preset = null;
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                message = "文件不存在。";
                return false;
            }
            try
            {
                preset = JsonHelper.ReadJsonFileData<TokenPresetFile>(filePath, out var success);
                if (!success || preset == null)
                {
                    message = "文件格式无效。";
                    return false;
                }
                preset = NormalizeTokenPreset(preset);
                message = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                message = $"读取失败：{ex.Message}";
                return false;
            }
        }

        public static TokenPresetFile NormalizeTokenPreset(TokenPresetFile? preset)
        {
            // Fills any missing map with an empty case-insensitive one and normalizes brush keys,
            // so importers can read the maps without null checks. Maps that already exist keep the
            // comparer they came with.
            if (preset == null)
                preset = new TokenPresetFile();

            preset.ColorTokens ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            preset.ColorBrushKeys = LegacyBrushKeyNormalizer.NormalizeBrushKeys(preset.ColorBrushKeys, LegacyBrushUsageContext.Default);
            preset.SemanticRefs ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            preset.MetricTokens ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            return preset;
        }

        private static string EnsureThemesRootDirectory()
        {
            // Directory.CreateDirectory creates any missing folders and does nothing when they
            // already exist, so every caller receives the full path of an existing directory.
            return Directory.CreateDirectory(AppPaths.GetThemesDir()).FullName;
        }

        private static bool TryReadManifest(string directory, out CustomThemeManifest? manifest, out string message)
        {
            // Looks for theme.json only at the top level of the directory, unlike the recursive
            // scan in ReloadCustomThemesInternal. PackageDirectory and ManifestPath are filled in
            // before the check that the resource file exists.
            manifest = null;
            var manifestPath = Path.Combine(directory, "theme.json");
            if (!File.Exists(manifestPath))
            {
                message = "主题包缺少 theme.json。";
                return false;
            }

            manifest = JsonHelper.ReadJsonFileData<CustomThemeManifest>(manifestPath, out var success);
            if (!success || manifest == null || string.IsNullOrWhiteSpace(manifest.Id) || string.IsNullOrWhiteSpace(manifest.ResourceFile))
            {
                message = "theme.json 格式无效。";
                return false;
            }

            manifest.PackageDirectory = directory;
            manifest.ManifestPath = manifestPath;
            if (!File.Exists(manifest.ResourcePath))
            {
                message = "主题资源文件不存在。";
                return false;
            }

            message = string.Empty;
            return true;
        }

        private static bool IsSubDirectory(string rootDirectory, string candidateDirectory)
        {
            // Both paths get exactly one trailing separator before the prefix test, so
            // "C:\Themes2" does not count as inside "C:\Themes", while the root itself does. The
            // comparison ignores case.
            var rootFullPath = Path.GetFullPath(rootDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var candidateFullPath = Path.GetFullPath(candidateDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return candidateFullPath.StartsWith(rootFullPath, StringComparison.OrdinalIgnoreCase);
        }

        private static void CopyDirectory(string sourceDirectory, string targetDirectory)
        {
            // Creates every subdirectory first, empty ones included, then copies each file to the
            // same relative path, overwriting files that already exist.
            Directory.CreateDirectory(targetDirectory);
            foreach (var directory in Directory.GetDirectories(sourceDirectory, "*", SearchOption.AllDirectories))
            {
                var relativePath = Path.GetRelativePath(sourceDirectory, directory);
                Directory.CreateDirectory(Path.Combine(targetDirectory, relativePath));
            }

            foreach (var filePath in Directory.GetFiles(sourceDirectory, "*", SearchOption.AllDirectories))
            {
                var relativePath = Path.GetRelativePath(sourceDirectory, filePath);
                var targetPath = Path.Combine(targetDirectory, relativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(targetPath) ?? targetDirectory);
                File.Copy(filePath, targetPath, overwrite: true);
            }
        }
        /// <summary>
        /// Each row holds a legacy override key, its normalized key, the brush key to use when the
        /// legacy entry has none, and a default value. NormalizeLegacyNeutralSolidOverrides drops
        /// overrides equal to that default and moves the others to the normalized key.
        /// </summary>
        private static readonly (string LegacyKey, string NormalizedKey, string SemanticBrushKey, string DefaultValue)[] LegacyNeutralSolidOverrides =
        {
            (
                "ComponentLibrary.Override.color_neutral_solid_000",
                "ComponentLibrary.Override.color_gray12",
                "Brush.Neutral1",
                "#FFFFFFFF"
            ),
            (
                "ComponentLibrary.Override.color_neutral_solid_100",
                "ComponentLibrary.Override.color_gray11",
                "Brush.Neutral2",
                "#F5FFFFFF"
            ),
            (
                "ComponentLibrary.Override.color_neutral_solid_200",
                "ComponentLibrary.Override.color_gray10",
                "Brush.Neutral3",
                "#E6FFFFFF"
            ),
            (
                "ComponentLibrary.Override.color_neutral_solid_300",
                "ComponentLibrary.Override.color_gray9",
                "Brush.Neutral4",
                "#D1FFFFFF"
            ),
            (
                "ComponentLibrary.Override.color_neutral_solid_400",
                "ComponentLibrary.Override.color_gray8",
                "Brush.Neutral5",
                "#B3FFFFFF"
            ),
            (
                "ComponentLibrary.Override.color_neutral_solid_500",
                "ComponentLibrary.Override.color_gray7",
                "Brush.Neutral6",
                "#9CFFFFFF"
            ),
            (
                "ComponentLibrary.Override.color_neutral_solid_600",
                "ComponentLibrary.Override.color_gray6",
                "Brush.Neutral7",
                "#85FFFFFF"
            ),
            (
                "ComponentLibrary.Override.color_neutral_solid_700",
                "ComponentLibrary.Override.color_gray5",
                "Brush.Neutral8",
                "#6EFFFFFF"
            ),
            (
                "ComponentLibrary.Override.color_neutral_solid_800",
                "ComponentLibrary.Override.color_gray4",
                "Brush.Neutral9",
                "#57FFFFFF"
            ),
            (
                "ComponentLibrary.Override.color_neutral_solid_900",
                "ComponentLibrary.Override.color_gray3",
                "Brush.Neutral10",
                "#2BFFFFFF"
            ),
            (
                "ComponentLibrary.Override.color_neutral_solid_1000",
                "ComponentLibrary.Override.color_gray2",
                "Brush.Neutral11",
                "#21FFFFFF"
            ),
            (
                "ComponentLibrary.Override.color_neutral_solid_1100",
                "ComponentLibrary.Override.color_gray1",
                "Brush.Neutral12",
                "#1CFFFFFF"
            ),
            (
                "ComponentLibrary.Override.color_neutral_solid_1200",
                "ComponentLibrary.Override.color_gray0",
                "Brush.Neutral13",
                "#0FFFFFFF"
            ),
        };
        #endregion
    }
}
