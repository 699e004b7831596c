/*
 * Maps a view model to its view by type-name convention, looks the type up across loaded
 * assemblies, and creates it through dependency injection when a service provider exists.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using GalvaRia.FenvoTix.Desktop.ViewModels;
using GalvaRia.ServiceBase.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using GalvaRia.UI;

namespace GalvaRia.FenvoTix.Desktop;

public class ViewLocator : IDataTemplate
{
    public Control Build(object? param)
    {
        if (param is null)
            return null;

        // Every "ViewModel" in the full name is replaced, for example
        // "App.ViewModels.LoginViewModel" becomes "App.Views.LoginView".
        var name = param.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        var type = ResolveViewType(name);
        if (type != null)
        {
            var provider = ServiceLocator.TryGetServiceProvider();
            // With a provider, constructor parameters are filled from DI; without one, the view
            // needs a public parameterless constructor.
            return provider is null
                ? (Control)Activator.CreateInstance(type)!
                : (Control)ActivatorUtilities.CreateInstance(provider, type);
        }
        else
            return new FxTextBlock() { Text = "Not Found: " + name };
    }

    private static Type? ResolveViewType(string fullName)
    {
        // Type.GetType without an assembly name searches only the calling assembly and the core
        // library, hence the scan of every loaded assembly.
        var directType = Type.GetType(fullName);
        if (directType != null)
            return directType;

        return AppDomain.CurrentDomain.GetAssemblies()
            .Select(assembly => assembly.GetType(fullName, throwOnError: false))
            .FirstOrDefault(candidate => candidate != null);
    }

    public bool Match(object? data)
    {
        return data is ViewModelBase;
    }
}
