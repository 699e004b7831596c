/*
 * Backs the login window with a fixed greeting string and a login command. The command is
 * generated from OnLogin by the RelayCommand attribute.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalvaRia.Business.Paths;
using GalvaRia.Logging;

using GalvaRia.Model;
using GalvaRia.Product;
using GalvaRia.Product.Shell;

namespace GalvaRia.Desktop.ViewModels
{
    public partial class LoginWindowViewModel : ViewModelBase
    {
        public string Greeting { get; } = "Welcome to Avalonia!";

        [RelayCommand]
        private void OnLogin()
        {
            FuturesShellBootstrapper futuresShellBootstrapper = new FuturesShellBootstrapper();
        }
    }
}
