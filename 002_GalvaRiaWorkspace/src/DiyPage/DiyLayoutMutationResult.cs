/*
 * Outcome of a layout edit: success flag, resulting root and optionally the inserted node.
 */
namespace GalvaRia.Workspace.DiyPage;

public sealed record DiyLayoutMutationResult(
    bool Succeeded,
    DiyLayoutNode Root,
    DiyLayoutNode? InsertedNode = null);
