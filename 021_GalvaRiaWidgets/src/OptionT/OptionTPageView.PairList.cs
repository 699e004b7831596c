/*
 * Defines two data holders. OptionPairData links a call security and a put security at one strike
 * price, and ExpiryGroup gathers such pairs for one expiry date along with underlying details and
 * display flags.
 */
using GalvaRia.Model;
using GalvaRia.Trade.Abstractions;
using GalvaRia.UI;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

using System.Text.Json;

namespace GalvaRia.Widgets.OptionT;

public sealed class OptionPairData
{
    public double StrikePrice
    {
        get; init;
    }
    public Security? CallSecurity
    {
        get; set;
    }
    public Security? PutSecurity
    {
        get; set;
    }
    public bool IsReferenceRow
    {
        get; init;
    }
    public bool IsAtmRow
    {
        get; set;
    }
}

public sealed class ExpiryGroup
{
    public DateTime ExpireDate
    {
        get; init;
    }
    public Security? TargetSecurity
    {
        get; init;
    }
    public string UnderlyingKey
    {
        get; init;
    } = string.Empty;
    public string UnderlyingName
    {
        get; init;
    } = string.Empty;
    public string MonthKey
    {
        get; init;
    } = string.Empty;
    public bool IsSerialOption
    {
        get; init;
    }
    public bool UseCollapsedPairFilter
    {
        get; init;
    }
    /// <summary>
    /// Get-only, so pairs are added to this list rather than replacing it.
    /// </summary>
    public List<OptionPairData> Pairs { get; } = [];
    /// <summary>
    /// New groups start expanded.
    /// </summary>
    public bool IsExpanded
    {
        get; set;
    } = true;
}
