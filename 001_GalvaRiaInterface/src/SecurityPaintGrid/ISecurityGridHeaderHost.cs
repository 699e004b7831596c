/*
 * Holds an optional control shown at the leading edge of the grid header; the property is
 * nullable.
 */
using Avalonia.Controls;

namespace GalvaRia.Interface.SecurityPaintGrid;

public interface ISecurityGridHeaderHost
{
    Control? LeadingHeaderContent { get; set; }
}
