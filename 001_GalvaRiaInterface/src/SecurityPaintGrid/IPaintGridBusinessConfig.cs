/*
 * Exposes the paint-grid configuration currently applied to security grids.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.SecurityPaintGrid;

public interface IPaintGridBusinessConfig
{
    PaintGridConfig CurrentSecurityGridConfig { get; set; }
}
