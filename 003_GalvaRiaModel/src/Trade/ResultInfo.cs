namespace GalvaRia.Model;

/// <summary>
/// Result of a call: ErrorNo 0 is success, any other value an error described by ErrorMsg.
/// </summary>
public class ResultInfo
{
    public ResultInfo()
    {
    }

    public ResultInfo(int errorNo, string errorMsg)
    {
        ErrorNo = errorNo;
        ErrorMsg = errorMsg;
    }

    public int ErrorNo { get; set; }

    public string ErrorMsg { get; set; } = string.Empty;

    public bool IsError => ErrorNo != 0;
}

/// <summary>
/// Result of a call that also returns data.
/// </summary>
public class ResultInfo<T> : ResultInfo
{
    public ResultInfo()
    {
    }

    public ResultInfo(int errorNo, string errorMsg) : base(errorNo, errorMsg)
    {
    }

    public ResultInfo(int errorNo, string errorMsg, T data) : base(errorNo, errorMsg)
    {
        Data = data;
    }

    public T Data { get; set; } = default!;
}
