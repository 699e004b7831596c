/*
 * Decides what indicator source text may be shown and builds a runnable copy of an indicator whose
 * source may be hidden or encrypted. DisplayText never decrypts: it gives an empty string for a
 * null model, the placeholder for hidden or encrypted source, and the plain source otherwise.
 * TryResolveForExecution checks the hidden flag, the encryption flag and the current user id, then
 * decrypts with that user id. The decrypted text must contain a non-comment line before it
 * replaces the source on a shallow copy. CanResolveForExecution runs the same preconditions
 * without decrypting, so it can report true where resolution later fails.
 */
using GalvaRia.Business;
using GalvaRia.Util;
using Authentication = GalvaRia.Business.Authentication;

namespace GalvaRia.Widgets.Chart;

internal static class IndicatorSourceCodeResolver
{
    private const string HiddenSourcePlaceholder = "// 源码未公开";

    public static string DisplayText(IndicatorModel? model)
    {
        return DisplayText(model, Authentication.CurrentUser.UserId);
    }

    internal static string DisplayText(IndicatorModel? model, string? userId)
    {
        if (model is null)
        {
            return string.Empty;
        }

        if (model.IsSourceCodeHidden)
        {
            return HiddenSourcePlaceholder;
        }

        if (!model.SourceCodeEncrypt)
        {
            return model.SourceCode;
        }

        return HiddenSourcePlaceholder;
    }

    /// <summary>
    /// Returns true as soon as any line, after leading whitespace is trimmed, is non-empty and does
    /// not start with "//". Lines end at \r, \n or \r\n, so "  // a\r\n\r\nx=1" skips a comment
    /// line and an empty line, then returns true on "x=1".
    /// </summary>
    internal static bool HasExecutableContent(string? sourceCode)
    {
        if (string.IsNullOrWhiteSpace(sourceCode)) return false;
        ReadOnlySpan<char> span = sourceCode.AsSpan();
        while (!span.IsEmpty)
        {
            int lineEnd = span.IndexOfAny('\r', '\n');
            ReadOnlySpan<char> line = (lineEnd < 0 ? span : span[..lineEnd]).TrimStart();
            if (!line.IsEmpty && !line.StartsWith("//".AsSpan(), StringComparison.Ordinal)) return true;
            if (lineEnd < 0) break;
            int advance = lineEnd + 1;
            // Consumes a CRLF pair as one break rather than leaving the \n to produce an extra
            // empty line.
            if (span[lineEnd] == '\r' && span.Length > advance && span[advance] == '\n') advance++;
            span = span[advance..];
        }
        return false;
    }

    public static bool CanResolveForExecution(IndicatorModel sourceModel)
    {
        ArgumentNullException.ThrowIfNull(sourceModel);
        // A hidden model counts as resolvable only when it carries formula source for diagnostics.
        // An encrypted model needs a user id and non-blank source.
        if (sourceModel.IsSourceCodeHidden)
        {
            return sourceModel.HasFormulaSourceForDiagnostics;
        }
        return !sourceModel.SourceCodeEncrypt ||
            (!string.IsNullOrWhiteSpace(Authentication.CurrentUser.UserId) &&
             !string.IsNullOrWhiteSpace(sourceModel.SourceCode));
    }

    internal static bool HasExecutionUserContext
        => !string.IsNullOrWhiteSpace(Authentication.CurrentUser.UserId);

    public static bool TryResolveForExecution(IndicatorModel sourceModel, out IndicatorModel executableModel, out string errorMessage)
    {
        ArgumentNullException.ThrowIfNull(sourceModel);

        // The out model is assigned a copy even on failure, and the source model itself is never
        // modified.
        executableModel = sourceModel.ShallowCopy();
        errorMessage = string.Empty;

        if (sourceModel.IsSourceCodeHidden && !sourceModel.HasFormulaSourceForDiagnostics)
        {
            errorMessage = "本地兼容指标源码不可用。";
            return false;
        }
        // A hidden model that has diagnostic formula source passes the first check and is judged
        // here by its encryption flag like any other.
        if (!sourceModel.SourceCodeEncrypt)
        {
            return true;
        }
        if (string.IsNullOrWhiteSpace(Authentication.CurrentUser.UserId))
        {
            errorMessage = "当前用户态不可解密云端源码。";
            return false;
        }
        if (string.IsNullOrWhiteSpace(sourceModel.SourceCode))
        {
            errorMessage = "云端指标源码为空。";
            return false;
        }
        if (!TryDecryptSourceCode(sourceModel.SourceCode, Authentication.CurrentUser.UserId, out string decryptedSource))
        {
            Logging.LogHelper.Quote.LogWarn($"[IndicatorSourceCodeResolver] 云端指标源码解密失败: indicator={sourceModel.IndicatorId}");
            errorMessage = "云端指标源码解密失败，请稍后重试。";
            return false;
        }
        if (!HasExecutableContent(decryptedSource))
        {
            errorMessage = "云端指标源码解密后为空。";
            return false;
        }

        // The copy's source and flag change only after every check has passed, so a failed resolve
        // leaves it identical to the input.
        executableModel.SourceCode = decryptedSource;
        executableModel.SourceCodeEncrypt = false;
        return true;
    }

    private static bool TryDecryptSourceCode(string encryptedSourceCode, string userId, out string sourceCode)
    {
        sourceCode = string.Empty;
        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(encryptedSourceCode))
        {
            return false;
        }

        try
        {
            sourceCode = Cryptography.DecryptWpfIndicatorSource(userId, encryptedSourceCode);
            // A whitespace-only result counts as a failure. Only InvalidOperationException is
            // turned into false, and other exceptions propagate.
            return !string.IsNullOrWhiteSpace(sourceCode);
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }
}
