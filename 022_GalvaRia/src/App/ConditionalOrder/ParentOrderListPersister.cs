/*
 * Persists one parent order list per trade date. Each file is named after the date string and
 * placed through UserDataPaths.GetTdDayFilePath using the parsed day. Instances come only from
 * Create, which validates the date first. Creating a default model also purges old files in that
 * folder. Unreadable or structurally broken files are handed to TradeFileMaintenance for
 * quarantine before an empty list is used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Configuration;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.TradeCenter;

namespace App.ConditionalOrder;

internal sealed class ParentOrderListPersister : UserJsonConfigPersister<ParentOrderListModel>
{
    private const string FileNamePrefix = "yyyyMMdd";

    private ParentOrderListPersister(string instanceName, Func<string> storageDirectory, Func<string, string>? resolveFilePathAndEnsureDirectory)
        : base(instanceName + ".json", storageDirectory, resolveFilePathAndEnsureDirectory, null)
    {
    }

    /// <summary>
    /// The string must match yyyyMMdd exactly under the invariant culture; anything else throws
    /// ArgumentException before any persister or path exists, and the parsed day is captured by the
    /// path resolver lambda.
    /// </summary>
    internal static ParentOrderListPersister Create(string tradeDate)
    {
        if (!DateTime.TryParseExact(tradeDate, FileNamePrefix, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime tradeDay))
        {
            throw new ArgumentException(
                $"Parent order config instance name '{tradeDate}' is not a valid {FileNamePrefix} trade date.",
                nameof(tradeDate));
        }

        return new ParentOrderListPersister(tradeDate, GetCurrentUserStorageDirectory, fileName => UserDataPaths.GetTdDayFilePath(fileName, tradeDay));
    }

    protected override ParentOrderListModel CreateDefault()
    {
        // Passes the folder of FilePath, or an empty string if it has none, together with 90 to
        // the purge.
        TradeFileMaintenance.PurgeOldFiles(Path.GetDirectoryName(FilePath) ?? string.Empty, 90);
        return new ParentOrderListModel();
    }

    protected override void NormalizeAfterLoad(ParentOrderListModel config, JsonObject? source)
    {
        if (config.ParentOrderList is null)
        {
            TradeFileMaintenance.QuarantineUnreadableFile(FilePath);
            config.ParentOrderList = new List<ParentOrder>();
            return;
        }

        config.ParentOrderList = [..config.ParentOrderList
            .Where(item => !string.IsNullOrEmpty(item?.ParentOrderID) && item.ChildOrderIDs is not null)];
    }

    protected override void OnInvalidJson(string filePath)
    {
        TradeFileMaintenance.QuarantineUnreadableFile(filePath);
    }

    private static string GetCurrentUserStorageDirectory()
    {
        if (UserStorageIdentity.TryResolve(out string directory))
        {
            return directory;
        }

        throw new InvalidOperationException(
            "ParentOrderListConfigPersister: current user storage identity is not initialized.");
    }
}
