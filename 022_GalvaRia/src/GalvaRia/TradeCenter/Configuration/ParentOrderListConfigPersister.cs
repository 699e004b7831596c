/*
 * Persists the parent order list for one trade date as a per-user JSON file named after that date.
 * Instances are built only through Create, which validates the date first. When a default is
 * created, ClearHistoryFiles runs on the file's folder. A file that fails to parse, or that parses
 * without a list, goes to TradeConfigFile.QuarantineUnreadable, and an empty list is used in its
 * place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json.Nodes;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Configuration;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.TradeCenter.Infrastructure;

namespace GalvaRia.TradeCenter.Configuration;

internal sealed class ParentOrderListConfigPersister
    : UserJsonConfigPersister<ParentOrderListModel>
{
    private const string TradeDateFormat = "yyyyMMdd";

    /// <summary>
    /// Private so that every instance goes through Create. The trade date string plus ".json"
    /// becomes the file name.
    /// </summary>
    private ParentOrderListConfigPersister(
        string tradeDate,
        Func<string> identityResolver,
        Func<string, string> filePathResolver)
        : base(tradeDate + ".json", identityResolver, filePathResolver)
    {
    }

    internal static ParentOrderListConfigPersister Create(string tradeDate)
    {
        // The date must exactly match yyyyMMdd in the invariant culture. A null string, a wrong
        // length or an impossible day such as month 13 throws ArgumentException before any path is
        // built.
        if (!DateTime.TryParseExact(
                tradeDate,
                TradeDateFormat,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out DateTime parsed))
        {
            throw new ArgumentException(
                $"Parent order config instance name '{tradeDate}' is not a valid {TradeDateFormat} trade date.",
                nameof(tradeDate));
        }

        // The path resolver captures the parsed DateTime, so the folder comes from the validated
        // date. The identity is resolved only when a path is needed, and that throws if it is not
        // ready.
        return new ParentOrderListConfigPersister(
            tradeDate,
            ResolveIdentityOrThrow,
            identity => TradeCorePaths.GetParentOrderPath(identity, parsed));
    }

    protected override ParentOrderListModel CreateDefault()
    {
        // If GetDirectoryName returns null, an empty string is passed as the folder.
        TradeConfigFile.ClearHistoryFiles(Path.GetDirectoryName(FilePath) ?? string.Empty, 90);
        return new ParentOrderListModel();
    }

    protected override void NormalizeAfterLoad(
        ParentOrderListModel config,
        JsonObject source)
    {
        // A null list is treated as unreadable content: the file is quarantined, and an empty list
        // is used without filtering.
        if (config.ParentOrderList == null)
        {
            TradeConfigFile.QuarantineUnreadable(FilePath);
            config.ParentOrderList = new List<ParentOrder>();
            return;
        }

        // Drops null orders and orders missing ParentOrderID or ChildOrderIDs.
        config.ParentOrderList = config.ParentOrderList.Where(order =>
                !string.IsNullOrEmpty(order?.ParentOrderID)
                && order.ChildOrderIDs != null)
            .ToList();
    }

    protected override void OnInvalidJson(string filePath)
    {
        TradeConfigFile.QuarantineUnreadable(filePath);
    }

    /// <summary>
    /// Throws instead of returning a fallback, so no file path is ever built for an unresolved
    /// user.
    /// </summary>
    private static string ResolveIdentityOrThrow()
    {
        if (UserStorageIdentity.TryResolve(out string identity))
        {
            return identity;
        }

        throw new InvalidOperationException(
            "ParentOrderListConfigPersister: current user storage identity is not initialized.");
    }
}
