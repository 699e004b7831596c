/*
 * Checks NoticeTextNormalizer.ToPlainText on three inputs: broker notice HTML, caret-separated
 * lines, and blank text.
 */
using GalvaRia.CompositeControl.Trade.PostLogin.Internal;
using Xunit;

namespace GalvaRia.Tests.CompositeControl;

public class NoticeTextNormalizerTests
{
    [Fact]
    public void BrokerNoticeHtmlBecomesPlainParagraphs()
    {
        // Each p becomes a paragraph separated by a blank line, and inline tags are dropped.
        // &amp;amp; is decoded down to a single &.
        Assert.Equal("a\n\nb& c", NoticeTextNormalizer.ToPlainText("<p>a</p><p>b&amp;amp; <b>c</b></p>"));
        Assert.Equal("x\ny", NoticeTextNormalizer.ToPlainText("x^y", convertCaretToNewLine: true));
        Assert.Equal(string.Empty, NoticeTextNormalizer.ToPlainText("  "));
    }
}
