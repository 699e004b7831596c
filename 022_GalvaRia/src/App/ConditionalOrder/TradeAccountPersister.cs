/*
 * Persists the user's trade account list in multi.json, defaulting to an empty model. After
 * loading, a missing list or invalid JSON sends the file to quarantine, and accounts without a
 * BrokerAccount are discarded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Configuration;
using GalvaRia.TradeCenter;

namespace App.ConditionalOrder;

internal sealed class TradeAccountPersister : UserJsonConfigPersister<TradeAccountListModel>
{
    private const string FileName = "multi.json";

    internal TradeAccountPersister() : base(FileName, UserDataPaths.GetMultiFilePath, null)
    {
    }

    /// <summary>
    /// Lets the storage directory and path resolver be supplied in place of
    /// UserDataPaths.GetMultiFilePath.
    /// </summary>
    internal TradeAccountPersister(Func<string> storageDirectory, Func<string, string>? resolveFilePathAndEnsureDirectory)
        : base(FileName, storageDirectory, resolveFilePathAndEnsureDirectory, null)
    {
    }

    protected override TradeAccountListModel CreateDefault()
    {
        return new TradeAccountListModel();
    }

    protected override void NormalizeAfterLoad(TradeAccountListModel config, JsonObject? source)
    {
        if (config.TradeAccounts is null)
        {
            TradeFileMaintenance.QuarantineUnreadableFile(FilePath);
            config.TradeAccounts = new List<TradeAccount>();
            return;
        }

        // The null-conditional also drops null entries, since item?.BrokerAccount is null for
        // them.
        config.TradeAccounts = [..config.TradeAccounts
            .Where(item => item?.BrokerAccount != null)];
    }

    protected override void OnInvalidJson(string filePath)
    {
        TradeFileMaintenance.QuarantineUnreadableFile(filePath);
    }
}
