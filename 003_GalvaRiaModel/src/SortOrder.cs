namespace GalvaRia.Model
{
    /// <summary>
    /// 排序方向枚举。
    /// </summary>
    public enum SortOrder
    {
        /// <summary>升序（从小到大）</summary>
        Ascending = 0,
        /// <summary>降序（从大到小）</summary>
        Descending = 1,
        /// <summary>不排序</summary>
        None = 2
    }
}
