/*
 * Maps the community widget key to a factory that creates a new CommunityWidget each time.
 */
using GalvaRia.Business;
using GalvaRia.Business.Layout;

namespace GalvaRia.Widgets.Community;

public sealed class CommunityModule : ViewableModule
{
    public override string WidgetKey => WidgetKeys.Community;

    public override Widget CreateWidget() => new CommunityWidget();
}
