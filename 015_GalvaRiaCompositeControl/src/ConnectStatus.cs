namespace GalvaRia.CompositeControl
{
    /// <summary>
    /// Login state of a trade account as shown by <see cref="TradeLoginStatusControl"/>.
    /// </summary>
    public enum ConnectStatus
    {
        None,
        Connecting,
        LoginSuccess,
        LoginFailed
    }
}
