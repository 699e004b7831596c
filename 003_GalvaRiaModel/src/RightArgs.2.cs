namespace GalvaRia.Model
{
    /// <summary>
    /// 复权参数
    /// </summary>
    public class RightArgs
    {
        /// <summary>
        /// 复权信息
        /// </summary>
        public RightStatus Status { get; set; }
        /// <summary>
        /// 成交量/额是否需要复权
        /// </summary>
        public bool IsVolumeExclude { get; set; }
        /// <summary>
        /// 构造
        /// </summary>
        public RightArgs()
        {
        }
    }
}
