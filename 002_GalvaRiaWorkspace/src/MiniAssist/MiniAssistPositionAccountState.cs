/*
 * Values are pinned explicitly: Connected is 0 and the default, NoAccount is 1, Disconnected is 2.
 */
namespace GalvaRia.Workspace.MiniAssist;

public enum MiniAssistPositionAccountState
{
    Connected = 0,
    NoAccount = 1,
    Disconnected = 2,
}
