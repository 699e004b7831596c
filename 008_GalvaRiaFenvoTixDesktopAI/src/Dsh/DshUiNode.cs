/*
 * An immutable record of one node in a UI tree, with its parent index, role, value, enabled state,
 * actions and bounds.
 */
using System.Collections.Generic;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal sealed record DshUiNode(
    int Index,
    int? ParentIndex,
    string Type,
    string Role,
    string Name,
    string Value,
    bool Enabled,
    IReadOnlyList<string> Actions,
    double X,
    double Y,
    double Width,
    double Height,
    string Window,
    string? ComponentId = null);
