/*
 * Copies configuration shipped under the application's config folder into a runtime configuration
 * directory. SyncRuntimeConfig walks a fixed list of subfolder names. For each subfolder that
 * exists, it lists the files at every depth, recreates their relative layout under the runtime
 * directory and passes each file to SyncFileIfNeeded. A file is copied only when the target is
 * missing or its bytes differ. Runtime files that differ from the shipped ones are therefore
 * overwritten, while runtime files with no shipped counterpart are left untouched.
 */
using System;
using System.IO;

namespace GalvaRia.Desktop.Startup
{
    internal static class RuntimeConfigSynchronizer
    {
        /// <summary>
        /// Each name is looked up under baseDirectory/config and mirrored directly under the
        /// runtime directory. A name with no shipped folder is skipped.
        /// </summary>
        private static readonly string[] ShippedRuntimeConfigDirectories =
        {
            "quote-connectivity",
            "logging",
            "default-layouts",
            "gms"
        };

        public static void SyncRuntimeConfig(string baseDirectory, string runtimeConfigDirectory)
        {
            foreach (string directoryName in ShippedRuntimeConfigDirectories)
            {
                SyncConfigDirectory(baseDirectory, runtimeConfigDirectory, directoryName);
            }
        }

        private static void SyncConfigDirectory(string baseDirectory, string runtimeConfigDirectory, string directoryName)
        {
            string shippedDirectoryPath = Path.Combine(baseDirectory, "config", directoryName);
            string runtimeDirectoryPath = Path.Combine(runtimeConfigDirectory, directoryName);

            if (!Directory.Exists(shippedDirectoryPath))
            {
                return;
            }

            string[] shippedFiles = Directory.GetFiles(shippedDirectoryPath, "*", SearchOption.AllDirectories);
            foreach (string shippedFilePath in shippedFiles)
            {
                // For example, the shipped file base/config/logging/sub/a.xml gives the relative
                // path sub/a.xml and the target runtime/logging/sub/a.xml.
                string relativePath = Path.GetRelativePath(shippedDirectoryPath, shippedFilePath);
                string runtimeFilePath = Path.Combine(runtimeDirectoryPath, relativePath);
                string? runtimeParentDirectoryPath = Path.GetDirectoryName(runtimeFilePath);

                // Creates the target's parent folder, including any intermediate levels, before
                // copying. Folders that already exist are left as they are.
                Directory.CreateDirectory(runtimeParentDirectoryPath!);
                SyncFileIfNeeded(shippedFilePath, runtimeFilePath);
            }
        }

        private static void SyncFileIfNeeded(string sourceFile, string targetFile)
        {
            // When the runtime directory resolves to the shipped one, source and target are the
            // same file, so nothing is copied. The path comparison ignores case.
            if (string.Equals(
                    Path.GetFullPath(sourceFile),
                    Path.GetFullPath(targetFile),
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (!File.Exists(targetFile) || !FileContentEquals(sourceFile, targetFile))
            {
                // 发布包内置的配置文件与用户运行目录中的不一致时，覆盖到用户运行目录。
                File.Copy(sourceFile, targetFile, overwrite: true);
            }
        }

        private static bool FileContentEquals(string leftFile, string rightFile)
        {
            var leftInfo = new FileInfo(leftFile);
            var rightInfo = new FileInfo(rightFile);
            if (!leftInfo.Exists || !rightInfo.Exists)
            {
                return false;
            }

            // Different lengths prove the files differ without reading their contents.
            if (leftInfo.Length != rightInfo.Length)
            {
                return false;
            }

            using (FileStream leftStream = File.OpenRead(leftFile))
            using (FileStream rightStream = File.OpenRead(rightFile))
            {
                int leftByte;
                // Compares the files byte by byte. ReadByte returns -1 at the end of a stream, and
                // since the lengths are equal, both streams reach -1 together, which ends the loop
                // with a match.
                do
                {
                    leftByte = leftStream.ReadByte();
                    int rightByte = rightStream.ReadByte();
                    if (leftByte != rightByte)
                    {
                        return false;
                    }
                } while (leftByte != -1);

                return true;
            }
        }
    }
}
