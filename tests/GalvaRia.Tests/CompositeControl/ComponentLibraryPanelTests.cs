/*
 * Drives two private ComponentLibraryPanel members through reflection inside a headless Avalonia
 * session, after the theme is initialised for the current application. One test calls the static
 * combo-box preview builder with a default item config and checks the selected item text. The
 * other selects a workspace by index on a new panel and passes as long as the invoke throws
 * nothing.
 */
using System.Reflection;
using Avalonia;
using GalvaRia.CompositeControl.ComponentLibrary;
using GalvaRia.Tests.UI;
using GalvaRia.UI;
using Xunit;

namespace GalvaRia.Tests.CompositeControl;

public class ComponentLibraryPanelTests
{
    /// <summary>The item-config combo preview shows its second item selected.</summary>
    [Fact]
    public void ItemConfigComboBoxPreview_selectsTheSecondItem()
    {
        HeadlessSession.Run(() =>
        {
            ThemeManager.Current.Initialize(Application.Current!);
            // The private static method is bound by name and by its two arguments. If it is
            // renamed, GetMethod returns null and the test fails.
            var combo = (FxComboBox)typeof(ComponentLibraryPanel)
                .GetMethod("BuildItemConfigComboBoxPreview", BindingFlags.Static | BindingFlags.NonPublic)!
                .Invoke(null, [FxItemConfig.DefaultFor(FxItemVariant.Default), false])!;

            Assert.Equal("卖开  IF2506", combo.SelectedItem);
        });
    }

    /// <summary>Choosing 通用组件 in the workspace list builds its previews.</summary>
    [Fact]
    public void SelectingTheCommonComponentsWorkspace_buildsItsPreviews()
    {
        HeadlessSession.Run(() =>
        {
            ThemeManager.Current.Initialize(Application.Current!);
            var panel = new ComponentLibraryPanel();
            typeof(ComponentLibraryPanel)
                .GetMethod("SelectWorkspace", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(panel, [8]);
        });
    }
}
