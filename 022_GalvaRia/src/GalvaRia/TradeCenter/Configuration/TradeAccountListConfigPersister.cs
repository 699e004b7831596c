/*
 * Persists the per-user trade account list as a JSON file. If the file cannot be parsed or yields
 * no list, it is quarantined and an empty list is used. After a normal load, accounts without a
 * BrokerAccount are dropped.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using GalvaRia.ServiceBase.Configuration;
using GalvaRia.TradeCenter.Infrastructure;

namespace GalvaRia.TradeCenter.Configuration;

internal sealed class TradeAccountListConfigPersister
    : UserJsonConfigPersister<TradeAccountListModel>
{
    private const string ConfigFileName = "multi.json";

    internal TradeAccountListConfigPersister()
        : base(ConfigFileName, TradeCorePaths.GetMultiAccountListPath)
    {
    }

    /// <summary>
    /// Takes injected identity and path resolvers in place of the default path resolver.
    /// </summary>
    internal TradeAccountListConfigPersister(
        System.Func<string> identityResolver,
        System.Func<string, string> filePathResolver)
        : base(ConfigFileName, identityResolver, filePathResolver)
    {
    }

    protected override TradeAccountListModel CreateDefault() =>
        new TradeAccountListModel();

    protected override void NormalizeAfterLoad(TradeAccountListModel config, JsonObject source)
    {
        // A null list quarantines the current FilePath. The early return then skips the filter,
        // since an empty list has nothing to filter.
        if (config.TradeAccounts == null)
        {
            TradeConfigFile.QuarantineUnreadable(FilePath);
            config.TradeAccounts = new List<GalvaRia.Model.TradeAccount>();
            return;
        }

        // Removes null accounts and accounts whose BrokerAccount is null.
        config.TradeAccounts = config.TradeAccounts.Where(account =>
                account?.BrokerAccount != null)
            .ToList();
    }

    protected override void OnInvalidJson(string filePath)
    {
        TradeConfigFile.QuarantineUnreadable(filePath);
    }
}
