/*
 * Wires optional features and context menus onto a security grid. Default component and menu lists
 * feed the binding calls. InitGridFunctionByType turns component types and their parameters into
 * function objects, which RegisterFunctions then attaches to the grid.
 */
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Model;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Input;
using System.Threading.Tasks;

namespace GalvaRia.Interface.SecurityPaintGrid;

public interface IPaintGridComponentAgent
{
    List<PaintGridMenuType> DefaultMenuList { get; set; }
    List<PaintGridComponentType> DefaultComponentList { get; set; }

    void BindSecurityGridContextMenu(ISecurityGrid paintGrid, List<PaintGridMenuType> menuList);
    /// <summary>
    /// Async, with the securities the menu acts on and the control it opens from.
    /// </summary>
    Task ShowSecurityGridContextMenuAsync(ISecurityGrid paintGrid, Control owner, IReadOnlyList<Security> securities);

    void BindWatchListOnlyContextMenu(ISecurityGrid paintGrid);

    void BindWatchListAndMarkContextMenu(ISecurityGrid paintGrid);

    /// <summary>
    /// The function list is passed by ref, so the method may fill it or assign a new list that the
    /// caller then passes to RegisterFunctions.
    /// </summary>
    void InitGridFunctionByType(IEnumerable<PaintGridComponentType> listType,
        Dictionary<PaintGridComponentType, GridComponentBaseParams> componentParam,
        ref List<IPaintGridFunction> functionList);

    void RegisterFunctions(ISecurityGrid paintGrid, List<IPaintGridFunction> functionList);
}
