/*
 * Runs the theme manager in the headless session. Every built-in theme must resolve each public
 * string constant of BrushKeys to a non-null resource, and an unknown theme id is refused without
 * changing the current theme. Switching between light and dark must leave the component metric
 * tokens exactly as they were after start-up.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Markup.Xaml.Styling;
using GalvaRia.UI;
using Xunit;

namespace GalvaRia.Tests.UI;

public class ThemeManagerTests
{
    [Fact]
    public void EveryBuiltInThemeLoadsAndDefinesEveryBrushKey()
    {
        HeadlessSession.Run(() =>
        {
            var app = Application.Current!;
            ThemeManager.Current.Initialize(app);
            // Keys come from const string fields through reflection, so a newly added brush key is
            // checked in every theme without editing this test.
            var keys = typeof(BrushKeys).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(f => f.IsLiteral && f.FieldType == typeof(string))
                .Select(f => (string)f.GetValue(null)!)
                .ToArray();

            // Exactly eight themes are registered, so adding or removing one means changing this
            // count.
            Assert.Equal(8, ThemeManager.Current.RegisteredThemes.Count);
            foreach (var theme in ThemeManager.Current.RegisteredThemes)
            {
                Assert.True(ThemeManager.Current.SetTheme(theme.Id));
                Assert.Equal(theme.Id, ThemeManager.Current.CurrentThemeId);
                // Lookups use the application's actual theme variant, so light and dark resources
                // resolve as they would in a running app.
                var missing = keys.Where(k => !app.TryGetResource(k, app.ActualThemeVariant, out var value) || value is null).ToArray();
                // Only the first ten missing keys go into the failure message.
                Assert.True(missing.Length == 0, theme.Id + " lacks " + string.Join(", ", missing.Take(10)));
            }

            // An unknown id leaves the current theme as it is.
            var current = ThemeManager.Current.CurrentThemeId;
            Assert.False(ThemeManager.Current.SetTheme("NoSuchTheme"));
            Assert.Equal(current, ThemeManager.Current.CurrentThemeId);
        });
    }

    [Fact]
    public void AThemeSwitchLeavesTheComponentMetricsOfTheStart()
    {
        HeadlessSession.Run(() =>
        {
            var app = Application.Current!;
            // A fresh start, as both programs make it: the theme manager, then the installer's
            // Drawings and Fonts.
            foreach (var include in app.Resources.MergedDictionaries.OfType<ResourceInclude>()
                         .Where(i => i.Source!.AbsolutePath is "/Drawings/Drawings.axaml" or "/Fonts/Fonts.axaml").ToArray())
                app.Resources.MergedDictionaries.Remove(include);
            ThemeManager.Current.Initialize(app);
            GalvaRiaUiInstaller.Install(app);
            // The start snapshot is taken after both Initialize and Install, in that order.
            var start = Metrics(app);

            Assert.True(ThemeManager.Current.SetTheme("ThemeLight"));
            Assert.Equal(start, Metrics(app));
            Assert.True(ThemeManager.Current.SetTheme("ThemeDark"));
            Assert.Equal(start, Metrics(app));
        });

        // Maps each metric token's resource key to its value, or to null when unresolved; xUnit
        // compares two such dictionaries by content. The theme variant passed here is null, unlike
        // the brush check above.
        static Dictionary<string, object?> Metrics(Application app) => FxComponentThemeTokens.MetricTokens
            .ToDictionary(t => t.ResourceKey, t => app.TryGetResource(t.ResourceKey, null, out var value) ? value : null);
    }
}
