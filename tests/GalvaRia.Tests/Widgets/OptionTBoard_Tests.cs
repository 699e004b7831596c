using System.Reflection;
using GalvaRia.Widgets.OptionT;
using Xunit;

namespace GalvaRia.Tests.Widgets;

public class OptionTBoard_Tests
{
    /// <summary>
    /// option_callput_flag "0" is a put, so the board lays it out on the put side.
    /// </summary>
    [Fact]
    public void CallPutFlagZeroIsNotACall()
    {
        var isCallFlag = typeof(OptionTBoard).GetMethod("IsCallFlag", BindingFlags.NonPublic | BindingFlags.Static)!;

        Assert.True((bool)isCallFlag.Invoke(null, new object[] { "1" })!);
        Assert.False((bool)isCallFlag.Invoke(null, new object[] { "0" })!);
    }
}
