/*
 * Where an item is placed; Before and After also need an anchor item.
 */
namespace GalvaRia.Interface.WatchList;

public enum WatchListPlacement
{
    First,
    Last,
    Before,
    After
}
