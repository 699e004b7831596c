/*
 * Adds the library's resource dictionaries and control styles to an Avalonia application, skipping
 * any include whose URI is already present, so a repeated Install adds nothing twice. Install
 * creates the Resources dictionary when it is null and registers two global behaviours. It then
 * merges the drawing and font resources, adds the control styles, and last asks ThemeManager to
 * order the managed resources. The Figma icon dictionary is not part of Install;
 * EnsureFigmaIconsLoaded merges it on demand into the current application and records that in a
 * static flag.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Styling;

namespace GalvaRia.UI;

public static class GalvaRiaUiInstaller
{
    private const string GalvaRiaControlStylesUri =
        "avares://GalvaRia.UI/Styles/GalvaRiaControlStyles.axaml";

    private static readonly string[] ResourceUris =
    {
        "avares://GalvaRia.UI/Drawings/Drawings.axaml",
        "avares://GalvaRia.UI/Fonts/Fonts.axaml"
    };

    internal const string FigmaIconsUri =
        "avares://GalvaRia.UI/Drawings/FigmaIcons.axaml";

    /// <summary>
    /// Set only once the icon include is present, so later calls return at once; volatile makes the
    /// write visible to other threads.
    /// </summary>
    private static volatile bool _figmaIconsLoaded;

    public static void Install(Avalonia.Application application)
    {
        Install(application, new GalvaRiaUiInstallOptions());
    }

    public static void Install(
        Avalonia.Application application,
        GalvaRiaUiInstallOptions options
    )
    {
        if (application == null)
            throw new ArgumentNullException(nameof(application));

        options ??= new GalvaRiaUiInstallOptions();
        application.Resources ??= new ResourceDictionary();
        NumericTextFontAutoBinder.EnsureRegistered();
        FxScrollViewer.EnsureHoverScrollBarBehaviorRegistered();

        InstallResources(application.Resources.MergedDictionaries);
        InstallStyles(application.Styles, options);
        ThemeManager.Current.EnsureManagedResourcePriority(application);
    }

    public static void EnsureFigmaIconsLoaded()
    {
        if (_figmaIconsLoaded)
            return;

        // With no current application the flag stays false, so a later call tries again.
        if (Avalonia.Application.Current is not { } application)
            return;

        application.Resources ??= new ResourceDictionary();
        var mergedDictionaries = application.Resources.MergedDictionaries;

        if (!ContainsResourceInclude(mergedDictionaries, FigmaIconsUri))
        {
            // The base URI is null because Source is an absolute avares URI.
            mergedDictionaries.Add(new ResourceInclude((Uri?)null)
            {
                Source = new Uri(FigmaIconsUri)
            });
        }

        _figmaIconsLoaded = true;
    }

    private static void InstallResources(
        IList<IResourceProvider> mergedDictionaries
    )
    {
        // Each URI is checked on its own, so a partly installed application receives only the
        // missing dictionaries.
        foreach (var resourceUri in ResourceUris)
        {
            if (ContainsResourceInclude(mergedDictionaries, resourceUri))
                continue;

            mergedDictionaries.Add(new ResourceInclude((Uri?)null)
            {
                Source = new Uri(resourceUri)
            });
        }
    }

    private static void InstallStyles(
        IList<IStyle> styles,
        GalvaRiaUiInstallOptions options
    )
    {
        if (ContainsStyleInclude(styles, GalvaRiaControlStylesUri))
            return;

        styles.Add(new StyleInclude((Uri?)null)
        {
            Source = new Uri(GalvaRiaControlStylesUri)
        });
    }

    private static bool ContainsResourceInclude(
        IEnumerable<IResourceProvider> providers,
        string uri
    )
    {
        return providers.OfType<ResourceInclude>()
            .Any(provider => UriEquals(provider.Source, uri));
    }

    private static bool ContainsStyleInclude(
        IEnumerable<IStyle> styles,
        string uri
    )
    {
        return styles.OfType<StyleInclude>()
            .Any(style => UriEquals(style.Source, uri));
    }

    /// <summary>
    /// Compares the URI's string form ignoring case, so an upper-case scheme or host still matches;
    /// a null Source never matches.
    /// </summary>
    private static bool UriEquals(Uri uri, string expected)
    {
        return uri != null &&
            string.Equals(uri.ToString(), expected, StringComparison.OrdinalIgnoreCase);
    }
}
