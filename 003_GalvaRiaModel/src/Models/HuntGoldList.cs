/*
 * Generic wrapper that exposes a single list of T under the name list.
 */
namespace GalvaRia.Model.Models
{
    public class HuntGoldList<T>
    {
        public List<T> list { get; set; }
    }
}
