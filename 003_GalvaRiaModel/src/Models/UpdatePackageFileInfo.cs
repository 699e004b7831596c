/*
 * One update file, with its name, checksum and a list of download addresses.
 */
using System.Collections.Generic;

namespace GalvaRia.Model.Models
{
    public class UpdatePackageFileInfo
    {
        public string checksum { get; set; }
        public string file_name { get; set; }
        public List<string> file_address { get; set; }
    }
}
