/*
 * Carries a rights status together with a flag for excluding volume.
 */
namespace GalvaRia.Model
{
    public class RightArgs
    {
        public RightStatus Status { get; set; }
        public bool IsVolumeExclude { get; set; }
    }
}
