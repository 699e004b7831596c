/*
 * Checks that JsonHelper.SaveJsonFile leaves an existing file untouched when serialising the
 * object throws. A node that refers to itself makes the object unserialisable.
 */
using GalvaRia.Util;
using Xunit;

namespace GalvaRia.Tests.Util;

public class JsonHelperTests
{
    private sealed class Node
    {
        public Node? Next { get; set; }
    }

    [Fact]
    public void SavingAnObjectThatCannotBeSerializedKeepsTheSavedFile()
    {
        // A unique temporary path, deleted in finally.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(path, "{\"saved\":true}");
        try
        {
            var node = new Node();
            // The node points at itself, which forms a reference cycle.
            node.Next = node;

            Assert.ThrowsAny<Exception>(() => JsonHelper.SaveJsonFile(node, path));
            // The file must still hold its earlier content.
            Assert.Equal("{\"saved\":true}", File.ReadAllText(path));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
