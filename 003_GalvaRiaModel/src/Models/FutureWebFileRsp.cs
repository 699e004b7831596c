/*
 * Response envelope that wraps one FutureWebFileInfo with string code and msg fields.
 */
namespace GalvaRia.Model.Models
{
    public class FutureWebFileRsp
    {
        public FutureWebFileInfo data { get; set; }
        public string code { get; set; }
        public string msg { get; set; }
    }
}
