/*
 * One-step setup from a previous close price.
 */
namespace GalvaRia.Widgets.Chart;

public interface IPreCloseInitializable
{
    void Initialize(double preClose);
}
