/*
 * Two dock drag payload kinds, Panel and Tab; Panel is the default value.
 */
namespace GalvaRia.Workspace.DiyPage;
internal enum DiyDockDragPayloadKind
{
    Panel,
    Tab,
}
