/*
 * Keeps a case-insensitive registry of theme definitions and applies one of them at a time to the
 * single Host dictionary. EnsureBuiltIn seeds the built-in themes, Register adds others, and
 * Remove deletes only non-built-in ones, falling back to "ThemeDark" when the active theme is
 * removed. Set needs AttachApplication to have run first. It loads the theme's resources, adds
 * brush aliases, makes the result Host's only merged dictionary, sets the application's theme
 * variant, and only then updates CurrentId and signals the hub. The lock guards the registry only;
 * resource loading and Host changes happen outside it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Styling;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvaRia.UI
{
    /// <summary>
    /// 主题服务实现。
    /// </summary>
    internal sealed class ThemeService
    {
        /// <summary>
        /// Receives the refresh request and the theme-changed signal at the end of a successful
        /// Set.
        /// </summary>
        private readonly NotificationHub _hub;
        private Application? _application;

        /// <summary>
        /// Ids compare case-insensitively, so "themedark" finds the "ThemeDark" entry and is
        /// rejected as a duplicate by Register.
        /// </summary>
        private readonly Dictionary<string, ThemeDefinition> _themes =
            new Dictionary<string, ThemeDefinition>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// After any Set this holds exactly one merged dictionary, the active theme.
        /// </summary>
        private readonly ResourceDictionary _host = new ResourceDictionary();
        private readonly object _sync = new object();

        public ThemeService(NotificationHub hub)
        {
            _hub = hub;
            // This is only a starting label; no resources are loaded until Set runs.
            CurrentId = "ThemeDark";
        }

        /// <summary>
        /// 主题资源宿主字典。当前主题合并进这个字典。
        /// </summary>
        public ResourceDictionary Host => _host;

        public string CurrentId { get; private set; }

        public IReadOnlyCollection<ThemeDefinition> Registered
        {
            get
            {
                lock (_sync)
                {
                    // Built-in themes come first, then the rest by Id. The result is an array
                    // copy, so callers can enumerate it after the lock is released.
                    return _themes.Values
                        .OrderBy(t => t.IsBuiltIn ? 0 : 1)
                        .ThenBy(t => t.Id)
                        .ToArray();
                }
            }
        }

        /// <summary>
        /// Set throws InvalidOperationException until this has been called.
        /// </summary>
        public void AttachApplication(Application application)
        {
            _application = application;
        }

        /// <summary>
        /// Calling this again is harmless because AddBuiltIn skips ids already present. A theme
        /// registered earlier under a built-in id keeps its place, and the built-in is not added.
        /// </summary>
        public void EnsureBuiltIn()
        {
            AddBuiltIn(new ThemeDefinition("ThemeClassic", "赤焰黑",
                new Uri("avares://GalvaRia.UI/ColorSchemes/ColorsClassic.axaml"),
                ThemeVariant.Dark, true));
            AddBuiltIn(new ThemeDefinition("ThemeLight", "简洁白",
                new Uri("avares://GalvaRia.UI/ColorSchemes/ColorsLight.axaml"),
                ThemeVariant.Light, true));
            AddBuiltIn(new ThemeDefinition("ThemeSkyBlue", "晴空蓝",
                new Uri("avares://GalvaRia.UI/ColorSchemes/ColorsSkyBlue.axaml"),
                ThemeVariant.Light, true));
            AddBuiltIn(new ThemeDefinition("ThemeDark", "经典黑",
                new Uri("avares://GalvaRia.UI/ColorSchemes/ColorsDark.axaml"),
                ThemeVariant.Dark, true));
            AddBuiltIn(new ThemeDefinition("ThemeFresh", "清爽青",
                new Uri("avares://GalvaRia.UI/ColorSchemes/ColorsFresh.axaml"),
                ThemeVariant.Light, true));
            AddBuiltIn(new ThemeDefinition("ThemeBlueBlack", "深邃蓝",
                new Uri("avares://GalvaRia.UI/ColorSchemes/ColorsBlueBlack.axaml"),
                ThemeVariant.Dark, true));
            AddBuiltIn(new ThemeDefinition("ThemeTradingGreen", "活力绿",
                new Uri("avares://GalvaRia.UI/ColorSchemes/ColorsTradingGreen.axaml"),
                ThemeVariant.Light, true));
            AddBuiltIn(new ThemeDefinition("ThemeNeutralGray", "石墨灰",
                new Uri("avares://GalvaRia.UI/ColorSchemes/ColorsNeutralGray.axaml"),
                ThemeVariant.Dark, true));
        }

        /// <summary>
        /// A duplicate id returns false and leaves the existing entry in place.
        /// </summary>
        public bool Register(ThemeDefinition definition)
        {
            if (definition is null)
                throw new ArgumentNullException(nameof(definition));
            lock (_sync)
            {
                if (_themes.ContainsKey(definition.Id))
                    return false;
                _themes.Add(definition.Id, definition);
                return true;
            }
        }

        public bool Remove(string themeId)
        {
            var changedCurrent = false;
            bool result;
            lock (_sync)
            {
                // Unknown ids and built-in themes are refused, so built-ins can never be removed.
                if (!_themes.TryGetValue(themeId, out var def) || def is null || def.IsBuiltIn)
                    return false;
                result = _themes.Remove(themeId);
                changedCurrent = result && string.Equals(CurrentId, themeId, StringComparison.OrdinalIgnoreCase);
            }

            // Set runs after the lock is released. When no application is attached it throws here,
            // after the theme has already been removed.
            if (changedCurrent)
                Set("ThemeDark", notify: true, refreshResources: true);
            return result;
        }

        /// <summary>
        /// 切换到指定主题。
        /// </summary>
        /// <param name="notify">是否触发 ThemeChanged 事件。</param>
        /// <param name="refreshResources">是否请求刷新运行期资源。</param>
        public bool Set(string themeId, bool notify, bool refreshResources)
        {
            ThemeDefinition? definition;
            lock (_sync)
            {
                // Only the lookup is locked; loading and applying the resources run unlocked.
                if (string.IsNullOrWhiteSpace(themeId) ||
                    !_themes.TryGetValue(themeId, out definition) || definition is null)
                    return false;
            }

            EnsureApplicationInitialized();

            // 整组资源作为一个单元替换。
            var themeProvider = CreateThemeProvider(definition);
            // The wrapper holds the loaded provider plus the alias entries, so the aliases never
            // write into the provider itself.
            var nextThemeDictionary = new ResourceDictionary();
            nextThemeDictionary.MergedDictionaries.Add(themeProvider);
            ApplyBrushAliases(nextThemeDictionary);

            // Slot 0 is replaced and any extra entries are trimmed. For example, three merged
            // entries become one, and an empty Host gets one added.
            if (_host.MergedDictionaries.Count > 0)
            {
                _host.MergedDictionaries[0] = nextThemeDictionary;
                while (_host.MergedDictionaries.Count > 1)
                {
                    _host.MergedDictionaries.RemoveAt(_host.MergedDictionaries.Count - 1);
                }
            }
            else
            {
                _host.MergedDictionaries.Add(nextThemeDictionary);
            }

            // The null-forgiving operator holds because EnsureApplicationInitialized has already
            // thrown when no application is attached.
            _application!.RequestedThemeVariant = definition.RequestedThemeVariant;

            // 全部成功后再推进状态。
            CurrentId = definition.Id;

            // The refresh request goes out before ThemeChanged is raised.
            if (refreshResources)
                _hub.RequestRefresh();
            if (notify)
                _hub.RaiseThemeChanged();
            return true;
        }

        /// <summary>将业务画刷别名写进某个资源字典。</summary>
        private static void ApplyBrushAliases(ResourceDictionary target)
        {
            // Each raw key is resolved through the target's merged provider with no theme variant,
            // and the value is stored under its business key. Raw keys the theme lacks are
            // skipped, so their aliases are left unset.
            foreach (var (businessKey, rawKey) in BrushKeys.BusinessToRawMap)
            {
                if (!target.TryGetResource(rawKey, null, out var raw))
                    continue;

                // 纯色画刷复制为新实例，其余资源直接引用。
                target[businessKey] = raw is ISolidColorBrush solid
                    ? new SolidColorBrush(solid.Color)
                    : raw;
            }
        }

        private void AddBuiltIn(ThemeDefinition definition)
        {
            lock (_sync)
            {
                if (!_themes.ContainsKey(definition.Id))
                    _themes.Add(definition.Id, definition);
            }
        }

        private void EnsureApplicationInitialized()
        {
            if (_application is null)
                throw new InvalidOperationException("ThemeManager 尚未初始化，请先调用 Initialize。");
        }

        private static IResourceProvider CreateThemeProvider(ThemeDefinition definition)
        {
            if (definition.ResourceUri.IsFile)
            {
                var dict = AvaloniaXamlLoader.Load(definition.ResourceUri) as ResourceDictionary;
                if (dict is not null)
                    return dict;
                throw new InvalidOperationException("主题文件未能加载为 ResourceDictionary: " +
                    definition.ResourceUri);
            }

            return new ResourceInclude((Uri?)null) { Source = definition.ResourceUri };
        }
    }
}
