/*
 * Common base for view models, with property-change notification from ObservableObject.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalvaRia.Desktop.ViewModels;

public class ViewModelBase : ObservableObject
{
}
