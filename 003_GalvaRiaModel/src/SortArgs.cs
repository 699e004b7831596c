/*
 * Describes a paged sort request: the start index, the row count, the direction and the quote
 * field to sort by.
 */
namespace GalvaRia.Model
{
    public class SortArgs
    {
        public int begin;

        public int count;

        public SortOrder order;

        public QuoteField sort_by;

        public bool IsBad
        {
            get
            {
                // Zero for begin or count is allowed; only a negative value or a missing field
                // makes the request bad.
                if (0 > count || 0 > begin || null == sort_by)
                {
                    return true;
                }

                return false;
            }
        }

        public SortArgs(int begin, int count, SortOrder order, QuoteField sort_by)
        {
            this.begin = begin;
            this.count = count;
            this.order = order;
            this.sort_by = sort_by;
        }
    }
}
