using System;
using System.Collections.Generic;
using GalvaRia.Business.Paths;
using GalvaRia.Interface.Gms;

namespace GalvaRia.FenvoTix.Desktop
{
    /// <summary>
    /// 桌面端 GMS 环境实现：把业务层对"路径"的请求翻译为 GalvaRia.Business.Paths
    /// 的实际常量与磁盘布局。
    ///
    /// 设计动机见 <see cref="IGmsRuntimeEnvironment"/>：GalvaRia.Interface 是平台中立
    /// 层，不能直接引用本该放在 GalvaRia.Business 的路径辅助类。这一小段适配代码
    /// 是插件接口约束下的唯一桥接点。
    /// </summary>
    internal sealed class DesktopGmsRuntimeEnvironment : IGmsRuntimeEnvironment
    {
        public string ConfigFilePath => AppPaths.GetGmsConfigPath();

        public string LogDirectoryPath => System.IO.Path.Combine(AppPaths.LogDir, "gms");

        /// <summary>
        /// macOS 平台 GMS 动态库候选路径。
        /// 按优先级：
        /// 1) 应用 bundle 内的 libhdp.dylib（跟随发布）
        /// 2) 应用 bundle 内的 hdp.dylib
        /// 3) osx/ 与 libs/osx/ 子目录内的 libhdp.dylib
        /// 4) 系统 DYLD_LIBRARY_PATH 中可被 P/Invoke 解析的名称
        /// 第三方应放置 libhdp.dylib 到 osx/ 目录。
        /// </summary>
        public IReadOnlyList<string> GetNativeLibraryCandidates()
        {
            // Candidates are tried in priority order. The last two are bare names, so the native
            // loader searches its own paths only after every path relative to the app folder has
            // been tried.
            string baseDir = AppContext.BaseDirectory;
            return new[]
            {
                System.IO.Path.Combine(baseDir, "libhdp.dylib"),
                System.IO.Path.Combine(baseDir, "hdp.dylib"),
                System.IO.Path.Combine(baseDir, "osx", "libhdp.dylib"),
                System.IO.Path.Combine(baseDir, "libs", "osx", "libhdp.dylib"),
                "libhdp.dylib",
                "hdp.dylib",
            };
        }

        public string GetUdidFilePath(string account)
        {
            // Blank or whitespace-only accounts share the "anonymous" UDID file. Surrounding
            // spaces are trimmed, so " abc " and "abc" map to the same path.
            string safe = string.IsNullOrWhiteSpace(account) ? "anonymous" : account.Trim();
            return AppPaths.GetGmsUdidPath(safe);
        }
    }
}
