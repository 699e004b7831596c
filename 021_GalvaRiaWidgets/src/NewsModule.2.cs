/*
 * Module that creates a NewsWidget under the news widget key, returning a new instance on each
 * CreateWidget call.
 */
using System;
using GalvaRia.Business;
using GalvaRia.Business.Layout;

namespace GalvaRia.Widgets
{
    public sealed class NewsModule : ViewableModule
    {
        public override String WidgetKey => WidgetKeys.News;

        public override Widget CreateWidget()
        {
            return new NewsWidget();
        }
    }
}
