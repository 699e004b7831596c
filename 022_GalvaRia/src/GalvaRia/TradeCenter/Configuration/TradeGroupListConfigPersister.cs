/*
 * Persists the per-user trade group list as a JSON file. If the file cannot be parsed or yields no
 * list, it is quarantined and an empty list is used. After a normal load, the list is cleaned and
 * put into Sequence order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using GalvaRia.ServiceBase.Configuration;
using GalvaRia.TradeCenter.Infrastructure;

namespace GalvaRia.TradeCenter.Configuration;

internal sealed class TradeGroupListConfigPersister
    : UserJsonConfigPersister<TradeGroupListModel>
{
    private const string ConfigFileName = "group.json";

    internal TradeGroupListConfigPersister()
        : base(ConfigFileName, TradeCorePaths.GetTradeGroupListPath)
    {
    }

    internal TradeGroupListConfigPersister(
        System.Func<string> identityResolver,
        System.Func<string, string> filePathResolver)
        : base(ConfigFileName, identityResolver, filePathResolver)
    {
    }

    protected override TradeGroupListModel CreateDefault()
    {
        return new TradeGroupListModel();
    }

    /// <summary>
    /// Callers receive groups already filtered and sorted, so display order follows Sequence rather
    /// than file order.
    /// </summary>
    protected override void NormalizeAfterLoad(TradeGroupListModel config, JsonObject source)
    {
        if (config.TradeGroups == null)
        {
            TradeConfigFile.QuarantineUnreadable(FilePath);
            config.TradeGroups = new List<GalvaRia.Model.TradeGroup>();
            return;
        }

        // Drops null groups and groups with an empty GroupID, then sorts by Sequence. OrderBy is
        // stable, so groups with equal Sequence keep their order from the file.
        config.TradeGroups = config.TradeGroups
            .Where(group => !string.IsNullOrEmpty(group?.GroupID))
            .OrderBy(group => group.Sequence)
            .ToList();
    }

    protected override void OnInvalidJson(string filePath)
    {
        TradeConfigFile.QuarantineUnreadable(filePath);
    }
}
