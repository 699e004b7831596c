/*
 * Generic envelope pairing an error code and message with an optional HuntGoldList of T.
 */
namespace GalvaRia.Model.Models
{
    public class HuntGoldInfos<T>
    {
        public string? errorcode { get; set; }

        public string? errormsg { get; set; }

        public HuntGoldList<T>? result { get; set; }
    }
}
