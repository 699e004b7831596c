/*
 * Defines the args for a security-selection change, plus a helper that decides from a selection's
 * source whether it may be broadcast.
 */
using GalvaRia.Interface;
using GalvaRia.Interface.Selection;
using GalvaRia.Model;

namespace GalvaRia.Interface.Selection
{
    /// <summary>
    /// 品种切换事件参数。
    /// </summary>
    public sealed class SecuritySelectionChangedEventArgs(Security security) : EventArgs
    {
        public Security Security { get; } = security;
    }

    /// <summary>
    /// 判断选择来源是否允许广播。
    /// </summary>
    public static class SecuritySelectionSourceHelper
    {
        /// <summary>
        /// Only UserInteraction, SearchSelection and ExternalNavigation return true. Any other
        /// value falls to the discard arm and returns false.
        /// </summary>
        public static bool CanBroadcast(SecuritySelectionSource selectionSource) => selectionSource switch
        {
            SecuritySelectionSource.UserInteraction => true,
            SecuritySelectionSource.SearchSelection => true,
            SecuritySelectionSource.ExternalNavigation => true,
            _ => false
        };
    }
}
