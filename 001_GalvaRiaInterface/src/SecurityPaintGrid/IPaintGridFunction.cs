/*
 * Pluggable grid feature that combines data access, container access and event registration,
 * tagged by its component type.
 */
namespace GalvaRia.Interface.SecurityPaintGrid;

public interface IPaintGridFunction : IPaintGridDataProvider, IPaintGridContainerProvider, IPaintGridFunctionEventRegister
{
    PaintGridComponentType ComponentType { get; }
}
