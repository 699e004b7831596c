/*
 * Selection contract of a security grid. It covers the auto-select-first options, the selected
 * securities, a change event, and setting or clearing the selection.
 */
using GalvaRia.Interface.Selection;
using GalvaRia.Model;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace GalvaRia.Interface.SecurityPaintGrid;

public interface ISecurityGridSelectionInterface
{
    bool AutoSelectedFirstSecurity { get; set; }
    bool AutoSelectedOnlyOnce { get; set; }
    List<Security> SelectedSecurities { get; }

    event EventHandler SecuritySelectionChanged;
    /// <summary>
    /// Index defaults to -1 when the caller gives no row position; the three-argument overload also
    /// records where the selection came from.
    /// </summary>
    void SetSelectedSecurity(Security security, int index = -1);

    void SetSelectedSecurity(Security security, int index, SecuritySelectionSource selectionSource);

    void ClearSelection();
}
