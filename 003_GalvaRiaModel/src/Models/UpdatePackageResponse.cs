/*
 * Envelope around UpdatePackageInfo whose status code is an int, unlike the string codes in the
 * other envelopes.
 */
namespace GalvaRia.Model.Models
{
    public class UpdatePackageResponse
    {
        public UpdatePackageInfo data { get; set; }
        public int status_code { get; set; }
        public string status_msg { get; set; }
    }
}
