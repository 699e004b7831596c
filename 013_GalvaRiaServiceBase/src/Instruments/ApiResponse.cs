namespace GalvaRia.ServiceBase.Instruments;
/// <summary>
/// Generic reply wrapper holding a result code, a message and a typed payload.
/// </summary>
public class ApiResponse<T>
{
    /// <summary>
    /// 返回码
    /// </summary>
    public int Code { get; set; }

    /// <summary>
    /// 消息描述
    /// </summary>
    public string Msg { get; set; }

    /// <summary>
    /// 返回数据
    /// </summary>
    public T Data { get; set; }
}
