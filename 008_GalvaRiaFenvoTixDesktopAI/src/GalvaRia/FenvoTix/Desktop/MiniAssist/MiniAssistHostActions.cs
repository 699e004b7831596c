/*
 * Opens the add-to-watch-list window from another assembly through reflection, as a dialog owned
 * by the main window. It does nothing when there is no classic desktop lifetime or no main window.
 * An already loaded assembly with the matching name is reused; otherwise the DLL is loaded from
 * the app base directory.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.UI;

#nullable enable

namespace GalvaRia.FenvoTix.Desktop.MiniAssist;

internal static class MiniAssistHostActions
{
    public static async Task OpenAddWatchListAsync()
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime
            || lifetime.MainWindow is null)
            return;

        var assembly = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(candidate => string.Equals(
                candidate.GetName().Name,
                "GalvaRia.Widgets.Component",
                StringComparison.Ordinal))
            ?? Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "GalvaRia.Widgets.Component.dll"));
        // throwOnError makes a missing type throw here instead of returning null.
        var type = assembly.GetType(
            "GalvaRia.Widgets.Component.WatchList.AddStockToWatchListWindow",
            throwOnError: true)!;
        // Takes the first two-parameter constructor, public or not; the arguments below must match
        // its order, a board type then a string.
        var constructor = type.GetConstructors(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .First(candidate => candidate.GetParameters().Length == 2);
        var window = (Window)constructor.Invoke(
        [
            board_type.selfstock_type,
            string.Empty
        ])!;
        // ConfigureAwait(true) keeps the continuation on the UI context.
        await GalvaRiaWindow.ShowOwnedDialogAsync(window, lifetime.MainWindow).ConfigureAwait(true);
    }
}
