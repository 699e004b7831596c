/*
 * Plain settings objects with defaults for theme, fonts, per-token overrides and a login
 * background image path. They hold no logic. Every dictionary starts empty rather than null, so
 * readers can enumerate them without null checks. The color override class carries three strings
 * that default to empty.
 */
using System.Collections.Generic;

namespace GalvaRia.Business.Appearance
{
    public sealed class AppearanceSettingsConfig
    {
        public bool FollowSystemTheme { get; set; }

        public string ThemeId { get; set; } = "ThemeDark";

        public string FontFamily { get; set; } = "PingFang SC, Hiragino Sans GB, Arial Unicode MS, Microsoft YaHei UI, Microsoft YaHei, Noto Sans CJK SC, Source Han Sans SC, Segoe UI, Helvetica Neue, Arial, sans-serif";

        /// <summary>
        /// Multiplier that defaults to 1, so an unchanged scale leaves sizes as they are. Nothing
        /// here checks its range.
        /// </summary>
        public double FontScale { get; set; } = 1;

        public Dictionary<string, double> FontSizeOverrides { get; set; } = new Dictionary<string, double>();

        public Dictionary<string, double> MetricTokenOverrides { get; set; } = new Dictionary<string, double>();

        public Dictionary<string, string> FontFamilyTokenOverrides { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Two-level map. Only the outer dictionary is created here; each inner dictionary must be
        /// created by whoever adds an entry.
        /// </summary>
        public Dictionary<string, Dictionary<string, AppearanceColorTokenOverride>> ThemeColorTokenOverrides { get; set; } = new Dictionary<string, Dictionary<string, AppearanceColorTokenOverride>>();

        public Dictionary<string, Dictionary<string, string>> ThemeSemanticTokenRefOverrides { get; set; } = new Dictionary<string, Dictionary<string, string>>();

        public string LoginLeftBackgroundImagePath { get; set; } = string.Empty;
    }

    public sealed class AppearanceColorTokenOverride
    {
        public string ResourceKey { get; set; } = string.Empty;

        public string BrushKey { get; set; } = string.Empty;

        public string ColorValue { get; set; } = string.Empty;
    }
}
