/*
 * Applies new layout roots to page tabs and pushes them into the visual tree. Every path runs the
 * caller's page policy on the new root, stores its GetRoot result as the tab's Root, then calls
 * Refresh. Refresh applies the policy again to the stored root, passes it to the layout surface
 * and makes sure the surface sits in the render area. For content-host tabs Refresh does nothing,
 * although SetTabRoot still replaces their Root.
 */
using System;
using Avalonia.Controls;

namespace GalvaRia.Workspace.DiyPage;

internal static class DiyTabTopologyCoordinator
{
    public static void Refresh(DiyPageTabData tabData, Action<DiyLayoutNode> applyPagePolicy)
    {
        if (tabData.IsContentHostTab)
        {
            return;
        }

        applyPagePolicy(tabData.Root);

        tabData.LayoutSurface.SetRoot(tabData.Root);
        tabData.IsTopologyInitialized = true;

        // If the surface is missing, every other child is cleared before it is added. If it is
        // already present, nothing is removed.
        if (!tabData.RenderArea.Children.Contains(tabData.LayoutSurface))
        {
            tabData.RenderArea.Children.Clear();
            tabData.RenderArea.Children.Add(tabData.LayoutSurface);
        }
    }

    public static bool TryApplyRootMutation(
        DiyPageTabData tabData,
        DiyLayoutMutationResult mutationResult,
        Action<DiyLayoutNode> applyPagePolicy)
    {
        // A failed mutation or a null root leaves the tab untouched and is reported as false.
        if (!mutationResult.Succeeded || mutationResult.Root is null)
        {
            return false;
        }

        SetTabRoot(tabData, mutationResult.Root, applyPagePolicy);
        Refresh(tabData, applyPagePolicy);
        return true;
    }

    public static void ApplyReplacementRoot(
        DiyPageTabData tabData,
        DiyLayoutMutationResult mutationResult,
        Action<DiyLayoutNode> applyPagePolicy)
    {
        // Unlike TryApplyRootMutation, the success flag is not checked. A null root becomes an
        // empty container, so the tab always ends up with a root.
        SetTabRoot(tabData, mutationResult.Root ?? DiyLayoutNode.CreateContainer(), applyPagePolicy);
        Refresh(tabData, applyPagePolicy);
    }

    public static void ApplyMoveMutation(
        DiyPageTabData sourceTab,
        DiyPageTabData targetTab,
        DiyLayoutMoveResult moveResult,
        Action<DiyLayoutNode> applyPagePolicy)
    {
        if (!moveResult.Succeeded)
        {
            return;
        }

        // For a move within one page, only TargetRoot is applied and SourceRoot is ignored.
        if (ReferenceEquals(sourceTab, targetTab))
        {
            if (moveResult.TargetRoot is not null)
            {
                SetTabRoot(sourceTab, moveResult.TargetRoot, applyPagePolicy);
                Refresh(sourceTab, applyPagePolicy);
            }

            return;
        }

        // For a move across pages, each side is applied only when its root is non-null, so one tab
        // can change while the other stays as it was.
        if (moveResult.SourceRoot is not null)
        {
            SetTabRoot(sourceTab, moveResult.SourceRoot, applyPagePolicy);
            Refresh(sourceTab, applyPagePolicy);
        }
        if (moveResult.TargetRoot is not null)
        {
            SetTabRoot(targetTab, moveResult.TargetRoot, applyPagePolicy);
            Refresh(targetTab, applyPagePolicy);
        }
    }

    private static void SetTabRoot(
        DiyPageTabData tabData,
        DiyLayoutNode root,
        Action<DiyLayoutNode> applyPagePolicy)
    {
        applyPagePolicy(root);
        // The policy runs on the node passed in, but what is stored is its GetRoot result, which
        // Refresh then uses.
        tabData.Root = root.GetRoot();
    }
}
