/*
 * Lets other code feed a list from either a block or an explicit list of securities. Each call can
 * carry a title, an optional selection, a sort and a scroll offset, and ClearExternalSecurities
 * empties the list again.
 */
using Avalonia.Controls;
using GalvaRia.Model;
using System.Collections.Generic;

namespace GalvaRia.Interface.Selection;

public interface IExternalSecurityListReceiver
{
    /// <summary>
    /// All parameters after block and title are optional and default to null or false.
    /// </summary>
    void SetExternalSecuritySource(
        Block block,
        string title,
        Security? selectedSecurity = null,
        bool selectFirstIfEmpty = false,
        (QuoteField Field, SortOrder SortType)? sort = null,
        double? verticalOffset = null);

    void SetExternalSecurities(
        IReadOnlyList<Security> securities,
        string title,
        Security? selectedSecurity = null,
        double? verticalOffset = null,
        Control? sourceControl = null);

    void ClearExternalSecurities();
}
