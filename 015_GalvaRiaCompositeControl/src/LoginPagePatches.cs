namespace GalvaRia.CompositeControl;

/// <summary>
/// Base of the login-page diagnostics patches: on a matching page it reports, through the bridge's
/// GalvaRia.diagnosticLog method, that the page was reached (kind "login-frame-entry", the patch
/// name as stage, the login diagnostics version and whether it runs in the top frame). It does
/// nothing when diagnostics are switched off (window.__galvariaDiagEnabled === false) or no bridge
/// is present.
/// </summary>
internal abstract class GalvaRiaLoginDiagnosticsPatch : CalreVioWebPagePatch
{
    private readonly string _diagnosticsVersion;

    protected GalvaRiaLoginDiagnosticsPatch(string diagnosticsVersion)
    {
        _diagnosticsVersion = diagnosticsVersion ?? string.Empty;
    }

    public abstract string Name { get; }

    /// <summary>Lower-case fragment the page path must contain.</summary>
    protected abstract string PathFragment { get; }

    public bool Matches(Uri? uri) =>
        uri is not null && uri.AbsolutePath.Contains(PathFragment, StringComparison.OrdinalIgnoreCase);

    public string BuildNavigationCompletedScript()
    {
        var name = System.Text.Json.JsonSerializer.Serialize(Name);
        var version = System.Text.Json.JsonSerializer.Serialize(_diagnosticsVersion);
        return "(function (stage, version) {\n"
            + "  try {\n"
            + "    if (window.__galvariaDiagEnabled === false) { return; }\n"
            + "    var bridge = window.__galvariaBridge;\n"
            + "    if (!bridge || typeof bridge.call !== 'function') { return; }\n"
            + "    var isTop = true; try { isTop = window.top === window; } catch (e) {}\n"
            + "    bridge.call('GalvaRia.diagnosticLog', { kind: 'login-frame-entry', stage: stage, url: location.origin + location.pathname, isTop: isTop, loginDiagnosticsVersion: version });\n"
            + "  } catch (e) {}\n"
            + "})(" + name + ", " + version + ");";
    }
}

/// <summary>QQ / Weibo third-party login callback page ("thirdback").</summary>
internal sealed class QqWeiboThirdbackPatch(string diagnosticsVersion) : GalvaRiaLoginDiagnosticsPatch(diagnosticsVersion)
{
    public override string Name => "login.qq-weibo-thirdback";

    protected override string PathFragment => "thirdback";
}

/// <summary>Scan (QR code) login page.</summary>
internal sealed class ScanLoginPatch(string diagnosticsVersion) : GalvaRiaLoginDiagnosticsPatch(diagnosticsVersion)
{
    public override string Name => "login.scan";

    protected override string PathFragment => "scanlogin";
}
