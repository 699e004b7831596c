namespace GalvaRia.Model.Diagnostics;

/// <summary>
/// HTTP 数据包详情 -- 承载单个请求/响应的完整数据。
/// 供诊断页的详情面板展示。
/// </summary>
/// <param name="Overview">概览信息。</param>
/// <param name="Request">请求详情。</param>
/// <param name="Response">响应详情。</param>
/// <param name="RawResponse">原始响应文本。</param>
/// <param name="HexResponse">十六进制响应 -- 响应原始字节的 16 进制视图。</param>
/// <param name="Processing">处理状态摘要。</param>
public sealed record HttpPacketDetail(
	string Overview,
	string Request,
	string Response,
	string RawResponse,
	string HexResponse,
	string Processing);
