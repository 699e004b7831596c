/*
 * Empty base for view models; change notification comes from ObservableObject.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalvaRia.FenvoTix.Desktop.ViewModels;

public class ViewModelBase : ObservableObject
{
}
