/*
 * Builds per-account file paths for the AI product. Each path is taken from AppPaths or built
 * under the user root directory, then moved below <userRoot>/ai-product/native while keeping its
 * position relative to the user root. Scope refuses any source path that resolves outside that
 * root. Composition HTML files are named by a content hash, which is checked before it becomes
 * part of a path.
 */
using System;
using System.Linq;
using System.IO;
using GalvaRia.Business.Paths;

namespace GalvaRia.Product.Paths;

/// <summary>AI 产品启动与本机偏好文件路径的唯一真源。</summary>
public static class AiProductPaths
{
    /// <summary>已登录 DIY 配置路径。</summary>
    public static string GetDiyLayoutPath(string account, string key)
        => Scope(account, AppPaths.GetDiyLayoutPath(account, key));
    /// <summary>入口导航目录绑定。</summary>
    public static string GetPortalModulesPath(string account) => Scope(account, Path.Combine(AppPaths.GetUserRootDir(account), "workspace", "portal-modules.json"));
    /// <summary>作战中心目录绑定。</summary>
    public static string GetShellNavigationPath(string account) => Scope(account, Path.Combine(AppPaths.GetUserRootDir(account), "workspace", "shell-navigation.json"));
    /// <summary>DIY 模板与拖拽高度。</summary>
    public static string GetDiyPageTemplatePath(string account) => Scope(account, AppPaths.GetDiyPageTemplatePath(account));
    /// <summary>浮动助手侧栏与浮层状态。</summary>
    public static string GetMiniAssistSettingsPath(string account) => Scope(account, AppPaths.GetMiniAssistSettingsPath(account));
    /// <summary>一次性 WebView 组合的正式路径。</summary>
    public static string GetDiyCompositionHtmlPath(string account, string hash) => Scope(account, GetPreviousCompositionHtmlPath(account, hash));
    /// <summary>App 升级前的临时 WebView 组合路径。</summary>
    public static string GetPreviousCompositionHtmlPath(string account, string hash)
    {
        // Accepts exactly 64 characters from 0-9 and a-f. Uppercase hex, separators or dots are
        // refused before the hash turns into a file name.
        if (hash.Length != 64 || !hash.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f'))
            throw new ArgumentException("HTML 内容哈希必须是 64 位小写 SHA-256。", nameof(hash));
        // GetDiyCompositionHtmlPath passes this unscoped path through Scope, which gives
        // <root>/ai-product/native/diy-composition/html/<hash>.html.
        return Path.Combine(AppPaths.GetUserRootDir(account), "diy-composition", "html", hash + ".html");
    }
    private static string Scope(string account, string original)
    {
        var root = AppPaths.GetUserRootDir(account);
        // For root /r and original /r/workspace/portal-modules.json, relative is
        // workspace/portal-modules.json.
        var relative = Path.GetRelativePath(root, original);
        // A relative result that is still rooted (a different drive or root) or that begins with
        // .. means original lies outside the user root.
        if (Path.IsPathRooted(relative) || relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new InvalidOperationException("AI 产品偏好必须属于当前用户目录。");
        // Continuing the example, the result is
        // /r/ai-product/native/workspace/portal-modules.json.
        return Path.Combine(root, "ai-product", "native", relative);
    }
}
