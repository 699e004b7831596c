/*
 * Enums for tab kind, template source (blank, system, user) and template filter category (all,
 * system, mine).
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalvaRia.Product.DiyPage
{
    internal enum DiyPageTabKind
    {
        Workspace,
        TemplateSelector
    }

    internal enum DiyPageTemplateSource
    {
        Blank,
        System,
        User
    }

    internal enum DiyPageTemplateCategory
    {
        All,
        System,
        Mine
    }
}
