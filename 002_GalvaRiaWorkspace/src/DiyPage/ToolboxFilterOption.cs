/*
 * Pairs a toolbox category key and display name with a predicate over widget type strings;
 * ToString returns the display name.
 */
using System;

namespace GalvaRia.Workspace.DiyPage
{
    /// <summary>
    /// 工具箱分类筛选选项。<see cref="Matches"/> 接收组件类型字符串，返回是否匹配当前分类。
    /// </summary>
    public sealed record ToolboxFilterOption(
        string Key,
        string DisplayName,
        Func<string, bool> Matches)
    {
        public override string ToString() => DisplayName;
    }
}
