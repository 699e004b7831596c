/*
 * Registers two widget factories under different widget keys that build the same
 * ConditionOrderWidget. Each resolves ITrade from ServiceLocator at the moment a widget is
 * created.
 */
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Interface.Trade;

namespace GalvaRia.Trade.Widgets.ConditionOrderWidget
{
    /// <summary>
    /// [SYSTEM][MODULE][FACTORY] 조건식 주문(TR)용 Widget 팩토리 모듈
    /// </summary>
    public sealed class ConditionOrderWidgetModule : ViewableModule
    {
        public override string WidgetKey => TradeWidgetKeys.QryConditionOrder;

        public override Widget CreateWidget()
            => new ConditionOrderWidget(ServiceLocator.GetService<ITrade>());
    }

    /// <summary>
    /// [SYSTEM][MODULE][FACTORY] 조건선물호가식 주문(TR)용 Widget 팩토리 모듈 (WidgetKeys.FuturesConditionOrder)
    /// </summary>
    public sealed class FuturesConditionOrderModule : ViewableModule
    {
        public override string WidgetKey => WidgetKeys.FuturesConditionOrder;

        /// <summary>
        /// Differs from ConditionOrderWidgetModule only in WidgetKey, so both keys open the same
        /// widget type.
        /// </summary>
        public override Widget CreateWidget()
            => new ConditionOrderWidget(ServiceLocator.GetService<ITrade>());
    }
}
