/*
 * Tests how DIY page templates are saved and parsed. One test makes a malformed JSON file the
 * template store and checks that TrySaveAiLayoutTemplate reports failure and leaves the file's
 * text as it was. The other calls the private static ParseAiGroupType by reflection and checks
 * that the names Group and DefaultType come back as those enum values.
 */
using GalvaRia.Workspace.DiyPage;
using Xunit;

namespace GalvaRia.Tests.Workspace;

public class DiyPageTemplateServiceTests
{
    [Fact]
    public void SavingATemplateOverAnUnreadableTemplateFileKeepsTheFile()
    {
        // The layout path and the template path both point at this one unique temp file.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(path, "{ not json");
        try
        {
            var configuration = new WorkspaceConfiguration
            {
                GetLayoutPath = _ => path,
                GetTemplatePath = () => path,
                SystemTemplates = [],
                RenameAsync = (_, _, _) => Task.FromResult<string?>(null),
                SaveTemplateAsync = (_, _, _) => Task.FromResult<string?>(null),
                ConfirmDeleteTemplateAsync = _ => Task.FromResult<bool?>(null)
            };

            Assert.False(DiyPage.TrySaveAiLayoutTemplate(configuration, "Mine", "{\"widgetKey\":\"News\"}", out _, out _));
            // Comparing the exact text shows the save neither rewrote nor emptied the unreadable
            // file.
            Assert.Equal("{ not json", File.ReadAllText(path));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void AnAiGroupTypeOtherThanInnerGroupIsKept()
    {
        var parse = typeof(DiyPage).GetMethod("ParseAiGroupType",
            System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!;

        // Invoke returns the enum boxed, and Assert.Equal compares it with the expected value
        // through Equals.
        Assert.Equal(GalvaRia.Interface.DiyPage.WidgetGroupType.Group, parse.Invoke(null, ["Group"]));
        Assert.Equal(GalvaRia.Interface.DiyPage.WidgetGroupType.DefaultType, parse.Invoke(null, ["DefaultType"]));
    }
}
