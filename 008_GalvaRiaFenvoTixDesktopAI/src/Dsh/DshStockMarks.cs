/*
 * Pair of optional color and number indices.
 */
namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;
internal sealed record DshStockMarks(int? ColorIndex, int? NumberIndex);
