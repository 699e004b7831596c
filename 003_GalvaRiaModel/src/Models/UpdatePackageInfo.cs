/*
 * Describes an update package: version, type, strategy and description strings, the app code,
 * details of its file, a result flow, a site URL, and installer addresses for the newest and the
 * target version.
 */
namespace GalvaRia.Model.Models
{
    public class UpdatePackageInfo
    {
        public string package_version { get; set; }
        public string package_type { get; set; }
        public string package_strategy { get; set; }
        public string package_desc { get; set; }
        public string app_code { get; set; }
        public UpdatePackageFileInfo file_info { get; set; }
        public string result_flow { get; set; }
        public string company_site_url { get; set; }
        public string newest_install_package_address { get; set; }
        public string target_version_install_package_address { get; set; }
    }
}
