/*
 * Two envelopes with code and msg: the plain one carries a VarietyResponse, and the generic one
 * carries a list of T.
 */
namespace GalvaRia.Model.Models
{
    public class HuntGoldResponse
    {
        public string? code { get; set; }
        public string? msg { get; set; }

        public VarietyResponse? data { get; set; }
    }

    public class HuntGoldResponse<T>
    {
        public string? code { get; set; }
        public string? msg { get; set; }

        public List<T>? data { get; set; }
    }
}
