/*
 * Shows grid header settings for a board type key, optionally tied to a source control.
 */
using Avalonia.Controls;
using System.Threading.Tasks;

namespace GalvaRia.Interface.GridHeader;
public interface IGridHeaderSettingsDialogService
{
    Task ShowSecurityGridHeaderSettingsAsync(string boardTypeKey, Control? sourceControl);
}
