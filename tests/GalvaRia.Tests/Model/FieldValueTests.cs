/*
 * Checks that FieldValue equality and hashing ignore whether a number was built from a long or a
 * double, and that text orders after numbers whichever side calls CompareTo.
 */
using GalvaRia.Model;
using Xunit;

namespace GalvaRia.Tests.Model;

public class FieldValueTests
{
    [Fact]
    public void EqualNumbersOfDifferentKindsHashAlikeAndTextSortsAfterNumbersFromEitherSide()
    {
        Assert.Single(new HashSet<FieldValue> { new FieldValue(1L), new FieldValue(1.0) });

        var text = new FieldValue("abc");
        var number = new FieldValue(5L);
        Assert.True(text.CompareTo(number) > 0);
        Assert.True(number.CompareTo(text) < 0);
    }
}
