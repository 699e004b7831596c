/*
 * Carries paging and sort settings for a sorted quote request: start offset, item count, sort
 * direction and the QuoteField to sort by.
 */
namespace GalvaRia.Model
{
    /// <summary>
    /// 基础排序参数
    /// </summary>
    public class SortArgs
    {
        public int begin;
        public int count;
        public SortOrder order;
        public QuoteField sort_by;

        /// <summary>
        /// 是否是无效值
        /// </summary>
        public bool IsBad
        {
            get
            {
                // A negative begin or count, or a missing sort field, marks the arguments invalid;
                // begin 0 and count 0 still pass.
                if (count<0 || begin<0 || sort_by == null)
                {
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="begin">限制起始位置，用于实现后台分页</param>
        /// <param name="count">限制返回的代码数量，用于实现后台分页</param>
        /// <param name="order">排序顺序，0：降序，1：升序</param>
        /// <param name="sort_by">快照字段，按照该快照字段排序，包括快照字段、技术指标中、代码属性字段</param>
        public SortArgs(int begin, int count, SortOrder order, QuoteField sort_by)
        {
            this.begin = begin;
            this.count = count;
            this.order = order;
            this.sort_by = sort_by;
        }
    }
}
