/*
 * Builds runtime options for an account: a shared installation directory under the app install
 * path, and a per-account data directory named super-code under that account's user root.
 * PreviewRoots lists relative folder names, and nested names are joined with the platform
 * separator.
 */
using GalvaRia.Ai.Runtime;
using GalvaRia.Business.Paths;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal static class SuperCodeRuntimePaths
{
    internal static readonly string[] PreviewRoots =
    [
        "chats",
        "execution-workspaces",
        ".galvaria-cwd",
        "artifacts",
        System.IO.Path.Combine("library", "files"),
        System.IO.Path.Combine("attachments", "v1", "files")
    ];

    internal static SuperCodeRuntimeOptions ForAccount(string authenticatedAccount)
    {
        if (string.IsNullOrWhiteSpace(authenticatedAccount))
            throw new System.ArgumentException(
                "An authenticated account is required.", nameof(authenticatedAccount));
        // CreateDirectory does not fail if the directory already exists and returns its full path,
        // so repeated calls give the same options.
        return new SuperCodeRuntimeOptions
        {
            InstallationDirectory = AppPaths.GetInstallPath("ai", "super-code"),
            AccountDataDirectory = System.IO.Directory.CreateDirectory(
                System.IO.Path.Combine(
                    AppPaths.GetUserRootDir(authenticatedAccount),
                    "super-code")).FullName
        };
    }
}
