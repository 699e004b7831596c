/*
 * Outcome of moving a layout node: success flag plus both resulting roots.
 */
namespace GalvaRia.Workspace.DiyPage;

public sealed record DiyLayoutMoveResult(
    bool Succeeded,
    DiyLayoutNode SourceRoot,
    DiyLayoutNode TargetRoot);
