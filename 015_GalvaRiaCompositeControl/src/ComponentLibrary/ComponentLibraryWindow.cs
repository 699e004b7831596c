/*
 * Settings tool window whose only content is a freshly created component library panel.
 */
namespace GalvaRia.CompositeControl.ComponentLibrary;

public sealed class ComponentLibraryWindow : SettingsToolWindowBase
{
	public ComponentLibraryWindow()
		: base("组件库", new ComponentLibraryPanel(), 1320, 820)
	{
	}
}
