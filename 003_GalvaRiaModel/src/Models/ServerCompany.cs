/*
 * A company with its identifiers and its counters; it sits at the top of the company, counter and
 * gateway hierarchy.
 */
using System.Collections.Generic;

namespace GalvaRia.Model.Models
{
    public class ServerCompany
    {
        public string company_name { get; set; }
        public string company_id { get; set; }
        public int is_available { get; set; }
        public string app_id { get; set; }
        public string qs_id { get; set; }
        public List<ServerCounter> counter_list { get; set; }

        /// <summary>
        /// Uses the same 1-or-2 rule as the counter and gateway classes and does not look at
        /// counter_list.
        /// </summary>
        public bool IsShow()
        {
            return is_available == 1 || is_available == 2;
        }
    }
}
