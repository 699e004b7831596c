/*
 * Scenes are numbered from 1, so the default value 0 names no member.
 */
namespace GalvaRia.Interface.Trade;

public enum ConditionSignScene
{
    StopOrder = 1,
    ConditionOrder = 2,
}
