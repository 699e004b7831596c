/*
 * Reports the running app's version, build, channel and update status, read from assembly
 * attributes and an optional update policy and update snapshot. Both Current overloads pass the
 * entry assembly, or the executing assembly when there is none, to Resolve. Resolve takes the
 * version from the informational version or the assembly version, and the build from the file
 * version. It then maps the update badge state to a status text. ParseCommit extracts a short
 * commit id, which FormatBuildLine appends to the build line.
 */
using System.Reflection;
using GalvaRia.Interface.Update;

namespace GalvaRia.Product.Shell;

public sealed record AiAppVersionInfo( string Version, string Build, string Channel, bool SelfUpdateSupported, string UpdateStatusText, string UpdateState, string? PendingVersion )
{
    public string? Commit { get; init; }

    /// <summary>
    /// Takes the text after the first '+', trims it and cuts it to at most 12 characters, so
    /// "1.4.0+abcdef0123456789" gives "abcdef012345"; null input, no '+' or an empty suffix gives
    /// null.
    /// </summary>
    public static string? ParseCommit( string? informationalVersion )
    {
        int index = informationalVersion?.IndexOf( '+' ) ?? -1;
        if ( index < 0 ) return null;
        string suffix = informationalVersion!.Substring( index + 1 ).Trim();
        return suffix.Length > 0 ? suffix.Substring( 0, Math.Min( 12, suffix.Length ) ) : null;
    }

    public string FormatBuildLine( string? channelDisplayName = null )
    {
        string line = string.IsNullOrWhiteSpace( Commit ) ? "构建 " + Build : "构建 " + Build + " · 提交 " + Commit;
        return string.IsNullOrWhiteSpace( channelDisplayName ) ? line : line + " · " + channelDisplayName;
    }

    public static AiAppVersionInfo Current() =>
        Resolve( Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly(), null, null );

    public static AiAppVersionInfo Current( IUpdatePolicy policy, AiUpdateSnapshot update ) =>
        Resolve( Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly(), policy, update );

    public static AiAppVersionInfo Resolve( Assembly entry, IUpdatePolicy? policy, AiUpdateSnapshot? update )
    {
        ArgumentNullException.ThrowIfNull( entry );
        var name = entry.GetName();
        string? informational = entry.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // Keeps the informational version up to the first '+', so "1.4.0+abc" becomes "1.4.0";
        // otherwise falls back to the assembly version, then to "unknown".
        string version = ! string.IsNullOrWhiteSpace( informational )
            ? informational.Split( '+', 2 )[ 0 ]
            : name.Version?.ToString() ?? "unknown";
        string build = entry.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version ?? "unknown";
        var badge = update?.State ?? AiUpdateBadgeState.Hidden;
        // With no policy, self-update counts as unsupported, and the badge texts are used only
        // when it is supported.
        bool supported = policy?.SupportsSelfUpdate == true;
        string text = supported switch
        {
            false => policy?.UnsupportedMessage ?? "客户端更新不可用",
            true => badge switch
            {
                AiUpdateBadgeState.Available => "发现新版本，点击下载并安装",
                AiUpdateBadgeState.Downloading => "正在下载更新，完成后可安装",
                AiUpdateBadgeState.Ready => string.IsNullOrWhiteSpace( update?.Version ) ? "更新已就绪" : "星帆助手 " + update!.Version + " 已下载完成，点击立即重启更新",
                AiUpdateBadgeState.Installing => "正在安装更新，应用即将重启",
                AiUpdateBadgeState.Failed => "升级失败，点击重试",
                _ => "检查更新"
            }
        };
        // UpdateState is the badge enum name in lower case, e.g. Ready becomes "ready".
        return new( version, build, policy?.Channel.ToString() ?? "unknown", supported, text, badge.ToString().ToLowerInvariant(), update?.Version )
        {
            Commit = ParseCommit( informational )
        };
    }
}
