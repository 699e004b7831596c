namespace GalvaRia.Model
{
    /// <summary>
    /// 复权方式/权息状态枚举。
    /// 表示 K 线和分时行情的除权除息处理方式。
    /// </summary>
    public enum RightStatus
    {
        /// <summary>不复权（原始价格）</summary>
        Exclude = 0,
        /// <summary>前复权</summary>
        Forward = 1,
        /// <summary>后复权</summary>
        Backward = 2
    }
}
