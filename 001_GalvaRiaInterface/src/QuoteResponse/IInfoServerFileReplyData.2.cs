/*
 * Server file reply exposing the file's text content as one string.
 */
namespace GalvaRia.Interface.QuoteResponse;

/// <summary>
/// 定义服务器文件回复中文本内容的访问方式。
/// </summary>
public interface IInfoServerFileReplyData
{
    String data { get; }
}
