/*
 * One counter within a company, with broker, authorization and entrust fields, a certificate
 * file's name, extension and key, and the gateways reached through it.
 */
using System.Collections.Generic;

namespace GalvaRia.Model.Models
{
    public class ServerCounter
    {
        public int sort_id { get; set; }
        public int counter_id { get; set; }
        public string counter_name { get; set; }
        public string counter_type { get; set; }
        public string auth_code { get; set; }
        public string broker_id { get; set; }
        public int is_available { get; set; }
        public string entrust_way { get; set; }
        public string file_name_with_extension { get; set; }
        public string extension { get; set; }
        public string wt_id { get; set; }
        public string cert_file_key { get; set; }
        /// <summary>
        /// Each gateway has its own is_available code, so a counter that shows may still hold
        /// gateways that do not.
        /// </summary>
        public List<ServerApiInfo> gateway_list { get; set; }

        /// <summary>
        /// Visible only when is_available is 1 or 2; the gateways are not checked.
        /// </summary>
        public bool IsShow()
        {
            return is_available == 1 || is_available == 2;
        }
    }
}
