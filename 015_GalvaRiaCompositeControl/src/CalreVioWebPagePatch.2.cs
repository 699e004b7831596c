/*
 * Contract for one page patch: a name, a URI match test, and two injection scripts that default to
 * empty when an implementation omits them.
 */
using System;

namespace GalvaRia.CompositeControl
{
    /// <summary>
    /// 单个页面补丁。
    /// </summary>
    internal interface CalreVioWebPagePatch
    {
        string Name { get; }

        bool Matches(Uri uri);

        string BuildDocumentStartScript()
        {
            return string.Empty;
        }

        string BuildNavigationCompletedScript()
        {
            return string.Empty;
        }
    }
}
