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
            var combo = (FxComboBox)typeof(ComponentLibraryPanel)
                .GetMethod("BuildItemConfigComboBoxPreview", BindingFlags.Static | BindingFlags.NonPublic)!
                .Invoke(null, [FxItemConfig.DefaultFor(FxItemVariant.Default), false])!;

            Assert.Equal("卖开  IF2506", combo.SelectedItem);
        });
    }
}
