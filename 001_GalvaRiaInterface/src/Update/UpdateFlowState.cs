/*
 * Eight states an update flow can report, including Failed and Verifying.
 */
namespace GalvaRia.Interface.Update;

public enum UpdateFlowState
{
    Idle,
    Checking,
    Available,
    Downloading,
    Ready,
    Installing,
    Failed,
    Verifying,
}
