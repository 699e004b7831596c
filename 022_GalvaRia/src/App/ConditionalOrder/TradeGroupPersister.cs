/*
 * Persists the user's trade groups in group.json, defaulting to an empty model. After loading, a
 * missing list or invalid JSON quarantines the file, and only groups with a GroupID are kept,
 * ordered by Sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Configuration;
using GalvaRia.TradeCenter;

namespace App.ConditionalOrder;

internal sealed class TradeGroupPersister : UserJsonConfigPersister<TradeGroupListModel>
{
    private const string FileName = "group.json";

    internal TradeGroupPersister() : base(FileName, UserDataPaths.GetGroupFilePath, null)
    {
    }

    internal TradeGroupPersister(Func<string> storageDirectory, Func<string, string>? resolveFilePathAndEnsureDirectory)
        : base(FileName, storageDirectory, resolveFilePathAndEnsureDirectory, null)
    {
    }

    protected override TradeGroupListModel CreateDefault()
    {
        return new TradeGroupListModel();
    }

    protected override void NormalizeAfterLoad(TradeGroupListModel config, JsonObject? source)
    {
        if (config.TradeGroups is null)
        {
            TradeFileMaintenance.QuarantineUnreadableFile(FilePath);
            config.TradeGroups = new List<TradeGroup>();
            return;
        }

        // Filtering runs first, so OrderBy never sees a null item. OrderBy is stable, so Sequence
        // values 2, 1, 2 become 1, 2, 2, with the two 2s kept in file order.
        config.TradeGroups = [..config.TradeGroups
            .Where(item => !string.IsNullOrEmpty(item?.GroupID))
            .OrderBy(item => item.Sequence)];
    }

    protected override void OnInvalidJson(string filePath)
    {
        TradeFileMaintenance.QuarantineUnreadableFile(filePath);
    }
}
