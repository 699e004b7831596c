/*
 * Maps a startup exception to a Chinese message shown to the user.
 */
using GalvaRia.Ai.Runtime;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal static class SuperCodeStartupFailure
{
    /// <summary>
    /// Arms are tried in order. The two specific SuperCodeOwnerException failures must stay above
    /// the general owner arm, and a timeout gets the quote-initialization message only when the
    /// flag is set. A closure exception passes its own message through, and anything unmatched gets
    /// the generic failure text.
    /// </summary>
    internal static string Message(System.Exception error, bool quoteInitialization = false) =>
        error switch
        {
            System.TimeoutException when quoteInitialization =>
                "行情初始化超时，SuperCode 尚未启动，请重试。",
            System.TimeoutException =>
                "SuperCode 就绪超时，请重试。",
            SuperCodeOwnerException
            { Failure: SuperCodeOwnerFailure.LeaseInUse } =>
                "另一个客户端正在使用当前账号的 SuperCode，请退出该客户端后重试。",
            SuperCodeOwnerException
            { Failure: SuperCodeOwnerFailure.RecordUnavailable } =>
                "SuperCode 进程记录无法清理，请检查账号目录权限后重试。",
            SuperCodeOwnerException =>
                "检测到上次未退出的 SuperCode 进程，请在活动监视器结束后重试。",
            SuperCodeClosureException closure => closure.Message,
            System.IO.FileNotFoundException =>
                "SuperCode 运行资源无效，请检查安装后重试。",
            _ => "SuperCode 启动失败，请重试。"
        };
}
