/*
 * Carries a calculation's status and a progress value that starts at 0.
 */
using GalvaRia.Business.AccountAnalyze;

namespace GalvaRia.Business;

public class CalculateResult
{
    public CalculateStatus Status { set; get; }

    /// <summary>
    /// 进度显示
    /// </summary>
    public double ProgressValue { set; get; } = 0;
}
