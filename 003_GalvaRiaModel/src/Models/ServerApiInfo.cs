/*
 * One gateway entry in a ServerCounter's gateway_list, with its id, name, sort order, several
 * address strings and an availability code.
 */
namespace GalvaRia.Model.Models
{
    public class ServerApiInfo
    {
        public int sort_id { get; set; }
        public int gateway_id { get; set; }
        public string gateway_name { get; set; }
        public string trade_ip { get; set; }
        public string quote_ip { get; set; }
        public string query_ip { get; set; }
        public string display_ip { get; set; }
        public string is_fens { get; set; }
        public int is_available { get; set; }

        /// <summary>
        /// True only when is_available is 1 or 2; 0, 3 or any other value hides the entry.
        /// </summary>
        public bool IsShow()
        {
            return is_available == 1 || is_available == 2;
        }

    }
}
