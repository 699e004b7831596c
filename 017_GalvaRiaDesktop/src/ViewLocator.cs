/*
 * Maps a view model to its view by replacing "ViewModel" with "View" in the type's full name and
 * finding that type in a loaded assembly. The view is created through the service provider when
 * one exists, so constructor dependencies are injected. Match restricts this locator to
 * ViewModelBase instances.
 */
using GalvaRia.Desktop.ViewModels;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using GalvaRia.UI;
using GalvaRia.ServiceBase.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace GalvaRia.Desktop;

public class ViewLocator : IDataTemplate
{
    public Control Build(object param)
    {
        if (param is null)
            return null!;

        // Every occurrence is replaced, including in the namespace. For example,
        // GalvaRia.Desktop.ViewModels.MainViewModel becomes GalvaRia.Desktop.Views.MainView.
        var name = param.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        var type = ResolveViewType(name);

        if (type is not null)
        {
            var serviceProvider = ServiceLocator.TryGetServiceProvider();
            return serviceProvider is not null
                ? (Control)ActivatorUtilities.CreateInstance(serviceProvider, type)!
                : (Control)Activator.CreateInstance(type)!;
        }

        // A missing view gives a placeholder text block showing the searched name instead of
        // throwing.
        return new FxTextBlock { Text = "Not Found: " + name };
    }

    private static Type? ResolveViewType(string fullName)
    {
        // Without an assembly-qualified name, Type.GetType searches only the calling assembly and
        // the core library. The fallback scans every loaded assembly.
        var direct = Type.GetType(fullName);
        if (direct is not null)
        {
            return direct;
        }

        return AppDomain.CurrentDomain.GetAssemblies()
            .Select(assembly => assembly.GetType(fullName, throwOnError: false))
            .FirstOrDefault(candidate => candidate is not null);
    }

    public bool Match(object? data)
    {
        return data is ViewModelBase;
    }
}
