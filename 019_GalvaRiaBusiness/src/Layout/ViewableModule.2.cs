/*
 * Base for module factories that ModuleHost caches and asks for widgets or objects; the scan
 * registers a subclass only if it overrides WidgetKey with a non-empty value.
 */
using GalvaRia.Logging;
using GalvaRia.UI;

using Avalonia.Controls.Shapes;





using GalvaRia.Business.Paths;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Business.Layout
{
    public abstract class ViewableModule
    {
        public abstract Widget CreateWidget();

        /// <summary>
        /// 部件Key(类名去掉Module)
        /// </summary>
        public virtual string WidgetKey => string.Empty;

        public virtual Widget CreateWidget(string widgetConfigJson)
        {
            // The JSON is ignored unless a subclass overrides this.
            return this.CreateWidget();
            
        }
        public virtual object CreateObject()
        {

            return null!;
        }
    }
}
