/*
 * Factory contract that builds a security grid for a given grid type.
 */
namespace GalvaRia.Interface.SecurityPaintGrid;

public interface IPaintGridAgent
{
    ISecurityGrid CreateSecurityPaintGrid(PaintGridType paintGridType);
}
