/*
 * Grid context-menu item that refreshes itself from the selection and block as the menu opens.
 */
using GalvaRia.Model;
using System.Collections.Generic;

namespace GalvaRia.Interface.SecurityPaintGrid;

public interface IPaintGridMenuItem
{
    public string HeaderTextKey { get; set; }

    public void OnSecurityGridMenuOpening(List<Security> selectedSecurities, Block block, bool isInHeaderArea);
}
