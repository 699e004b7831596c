/*
 * Holds the InitiativeRiskAttach switch and its WaitForCancelSeconds value.
 */
namespace GalvaRia.Business.DiyArbitrage
{
    public class InitiativeLegRiskAttach
    {
        public bool IsOpen { get; set; }
        public int WaitForCancelSeconds { get; set; }
    }
}
