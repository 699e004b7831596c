/*
 * Searches a control tree breadth-first for the first control of a type, every control of a type,
 * or the first control with a public method of a given name and parameter count. All three lookups
 * share one lazy traversal, so a lookup stops walking as soon as it finds a match. The traversal
 * starts with the root. It then visits Decorator children, ContentControl content that is itself a
 * control, Panel children and visual children. A visited set keeps each control from being yielded
 * twice when several of these paths reach it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;

namespace GalvaRia.Product;

internal static class LinkageControlResolver
{
    /// <summary>
    /// The root is tested first, so a root of type T is returned itself; a null root yields
    /// nothing, giving false and a null target.
    /// </summary>
    public static bool TryResolve<T>(Control root, out T target) where T : class
    {
        foreach (var control in EnumerateControls(root))
        {
            if (control is T match)
            {
                target = match;
                return true;
            }
        }

        target = null!;
        return false;
    }

    public static IEnumerable<T> ResolveAll<T>(Control root) where T : class
    {
        foreach (var control in EnumerateControls(root))
        {
            if (control is T match)
            {
                yield return match;
            }
        }
    }

    /// <summary>
    /// GetMethods lists public instance and static methods, inherited ones included, so the first
    /// control in breadth-first order whose type has any such method wins; overloads are told apart
    /// only by parameter count.
    /// </summary>
    public static bool TryResolveMethod(Control root, string methodName, int parameterCount, out object target, out MethodInfo method)
    {
        foreach (var control in EnumerateControls(root))
        {
            var match = control.GetType()
                .GetMethods()
                .FirstOrDefault(m => string.Equals(m.Name, methodName, StringComparison.Ordinal)
                                     && m.GetParameters().Length == parameterCount);
            if (match != null)
            {
                target = control;
                method = match;
                return true;
            }
        }

        target = null!;
        method = null!;
        return false;
    }

    private static IEnumerable<Control> EnumerateControls(Control? root)
    {
        if (root is null)
        {
            yield break;
        }

        var pending = new Queue<Control>();
        var visited = new HashSet<Control>();
        pending.Enqueue(root);

        while (pending.Count > 0)
        {
            var current = pending.Dequeue();
            if (!visited.Add(current))
            {
                continue;
            }

            yield return current;

            foreach (var child in EnumerateChildControls(current))
            {
                pending.Enqueue(child);
            }
        }
    }

    private static IEnumerable<Control> EnumerateChildControls(Control control)
    {
        if (control is Decorator { Child: Control decoratorChild })
        {
            yield return decoratorChild;
        }


        if (control is ContentControl { Content: Control content })
        {
            yield return content;
        }

        if (control is Panel panel)
        {
            foreach (var child in panel.Children.OfType<Control>())
            {
                yield return child;
            }
        }

        foreach (var child in control.GetVisualChildren().OfType<Control>())
        {
            yield return child;
        }
    }
}
