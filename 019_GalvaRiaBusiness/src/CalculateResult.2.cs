/*
 * Pairs an account analysis calculation status with its progress value.
 */
using GalvaRia.Logging;

namespace GalvaRia.Business
{
    public class CalculateResult
    {
        public AccountAnalyze.CalculateStatus Status { get; set; }
        public double ProgressValue { get; set; }
    }


}
