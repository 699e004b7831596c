/*
 * Generic envelope with a nullable list of T and string code and msg fields.
 */
namespace GalvaRia.Model.Models
{
    public class WebResult<T>
    {
        public List<T>? data { get; set; }
        public string code { get; set; }
        public string msg { get; set; }
    }
}
