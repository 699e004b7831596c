/*
 * Describes one URL entry with an id, display name and type; its availability is an int rather
 * than a bool.
 */
namespace GalvaRia.Model.Models
{
    public class OperationUrl
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string Url { get; set; }
        public string Type { get; set; }
        public int IsAvailable { get; set; }

    }
}
