/*
 * Calls the renderer's private polyline clipper through reflection to check that a vertical
 * segment, with both points on the same index, is kept whole.
 */
using System.Reflection;
using GalvaRia.Widgets.Chart;
using Xunit;

namespace GalvaRia.Tests.Widgets;

public class RenderIrRendererClip_Tests
{
    [Fact]
    public void VerticalSegmentKeepsBothEnds()
    {
        var pointType = typeof(RenderIrRenderer).GetNestedType("RenderIrPoint", BindingFlags.NonPublic)!;
        var clip = typeof(RenderIrRenderer).GetMethod("TryClipPolylineSegment", BindingFlags.NonPublic | BindingFlags.Static)!;
        // The null slots are out parameters that the call fills in; slots 6 and 7 are read back
        // below as the two y values.
        var args = new object?[]
        {
            Activator.CreateInstance(pointType, 5, 10d), Activator.CreateInstance(pointType, 5, 20d),
            0, 10, null, null, null, null
        };

        // Both points sit on index 5: the segment runs from y 10 to y 20.
        Assert.True((bool)clip.Invoke(null, args)!);
        Assert.Equal(10d, (double)args[6]!);
        Assert.Equal(20d, (double)args[7]!);
    }
}
