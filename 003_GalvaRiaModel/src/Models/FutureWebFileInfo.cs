/*
 * Data shape holding a file's name, MD5 value and key as strings.
 */
namespace GalvaRia.Model.Models
{
    public class FutureWebFileInfo
    {
        public string file_name { get; set; }
        public string file_md5 { get; set; }
        public string file_key { get; set; }
    }
}
