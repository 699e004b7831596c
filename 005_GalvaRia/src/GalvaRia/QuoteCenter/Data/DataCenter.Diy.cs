/*
 * Adds, modifies and deletes user-defined arbitrage contracts by sending the same request to a
 * foreign and a domestic quote connection at once, each side preferring its high-priority
 * connection. The reply is a small JSON string built after the first server reports success. If a
 * connection is missing, or both servers fail, each operation returns its own fixed string.
 * Deletion clears the night arbitrage cache first. The list request falls back to that cache's
 * store when the server reply is not valid.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using GalvaRia.AuthCore;
using GalvaRia.Interface;
using GalvaRia.Interface.Quote;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.QuoteCore;
using GalvaRia.Util;
using GalvaRia.QuoteCenter.Diagnostics;

namespace GalvaRia.QuoteCenter.Data;

public partial class DataCenter
{
    /// <summary>
    /// Both requests start before either is awaited, so the two servers work in parallel. The 10001
    /// or 10002 passed to each call is the same number that prefixes the returned contract_code,
    /// which shows the caller which server accepted the contract.
    /// </summary>
    public async Task<string> AddDiyArbitrageAsyncV3(string contractDetail, string contractName, uint digits)
    {
        TimeSpan timeout = TimeSpan.FromMilliseconds(1500);
        var foreignConnection = QuoteConnectionManager.HighPriorityForeignServiceConnection
            ?? QuoteConnectionManager.ForeignServiceConnection;
        var domesticConnection = QuoteConnectionManager.HighPriorityServiceConnection
            ?? QuoteConnectionManager.ServiceConnection;
        // Both connections are required: if either side has neither a high-priority nor a normal
        // connection, nothing is sent.
        if (foreignConnection == null || domesticConnection == null)
        {
            return "灞?";
        }

        bool? success;
        var task1 = AddDiyArbitrageAsync(foreignConnection, contractDetail, contractName, timeout, 10001, digits);
        var task2 = AddDiyArbitrageAsync(domesticConnection, contractDetail, contractName, timeout, 10002, digits);

        // Two passes cover at most two tasks. A failed task is set to null, so the next pass
        // awaits the other task directly instead of calling WhenAny. For example, if the domestic
        // task finishes first with false, task2 becomes null and the second pass waits for the
        // foreign task.
        for (int i = 0; i < 2; i++)
        {
            var completedTask = task1 == null ? task2 : task2 == null ? task1 : await Task.WhenAny(task1, task2);

            if (completedTask == task1)
            {
                success = await task1;
                // A null result counts as failure, since only true is accepted.
                if (success == true)
                {
                    return "{\"contract_code\":\"10001-" + contractName + "\"}";
                }
                task1 = null;
            }
            else
            {
                success = await task2;
                if (success == true)
                {
                    return "{\"contract_code\":\"10002-" + contractName + "\"}";
                }
                task2 = null;
            }
        }

        // When both servers fail, the same fixed string as for a missing connection is returned.
        return "灞?";
    }


    /// <summary>
    /// Follows the add flow, but logs the call and builds the returned code from the existing
    /// code's market prefix rather than from a server number.
    /// </summary>
    public async Task<string> ModifyDiyArbitrageAsyncV3(string contractCode, string contractDetail, string contractName, uint digits)
    {
        TimeSpan timeout = TimeSpan.FromMilliseconds(1500);
        var foreignConnection = QuoteConnectionManager.HighPriorityForeignServiceConnection
            ?? QuoteConnectionManager.ForeignServiceConnection;
        var domesticConnection = QuoteConnectionManager.HighPriorityServiceConnection
            ?? QuoteConnectionManager.ServiceConnection;
        if (foreignConnection == null || domesticConnection == null)
        {
            return "银?";
        }

        AciamInformation.WriteInfo($"ModifyDiyArbitrageAsyncV3 contractCode:{contractCode} contractName:{contractName}");

        bool? success;
        var task1 = ModifyDiyArbitrageAsync(foreignConnection, contractCode, contractDetail, contractName, timeout, digits);
        var task2 = ModifyDiyArbitrageAsync(domesticConnection, contractCode, contractDetail, contractName, timeout, digits);

        for (int i = 0; i < 2; i++)  // 因为最多有两个任务
        {
            var completedTask = task1 == null ? task2 : task2 == null ? task1 : await Task.WhenAny(task1, task2);

            if (completedTask == task1)
            {
                success = await task1;
                if (success == true)
                {
                    // The market prefix is the text before the first '-' of the old code,
                    // upper-cased, and the new name is joined to it: code "x-old" with name "new"
                    // gives {"contract_code":"X-new"}.
                    var barr = contractCode.Split('-');
                    var market = (barr.Length >= 1 ? barr[0] : string.Empty).ToUpper();
                    return $"{{\"contract_code\":\"{market}-{contractName}\"}}";
                }

                task1 = null; // 标记已失败
            }
            else
            {
                success = await task2;
                if (success == true)
                {
                    var barr = contractCode.Split('-');
                    var market = (barr.Length >= 1 ? barr[0] : string.Empty).ToUpper();
                    return $"{{\"contract_code\":\"{market}-{contractName}\"}}";
                }

                task2 = null; // 标记已失败
            }
        }

        // When both servers fail, the same fixed string as for a missing connection is returned.
        return "银?"; // 如果两个任务都失败
    }

    public async Task<string> DeleteDiyArbitrageAsyncV3(string contractCode)
    {
        TimeSpan timeout = TimeSpan.FromMilliseconds(1500);
        AciamInformation.WriteInfo($"DeleteDiyArbitrageAsyncV3 contractCode:{contractCode}");
        // The cache entry is removed before the connections are checked, so it is gone even when
        // the fixed failure string is returned.
        await DeleteDiyNightArbitrageCacheAsync(contractCode);

        var foreignConnection = QuoteConnectionManager.HighPriorityForeignServiceConnection
            ?? QuoteConnectionManager.ForeignServiceConnection;
        var domesticConnection = QuoteConnectionManager.HighPriorityServiceConnection
            ?? QuoteConnectionManager.ServiceConnection;
        if (foreignConnection == null || domesticConnection == null)
        {
            return "夹?";
        }
        bool? success;
        var task1 = DeleteDiyArbitrageAsync(foreignConnection, contractCode, timeout);
        var task2 = DeleteDiyArbitrageAsync(domesticConnection, contractCode, timeout);

        for (int i = 0; i < 2; i++)
        {
            var completedTask = task1 == null ? task2 : task2 == null ? task1 : await Task.WhenAny(task1, task2);

            if (completedTask == task1)
            {
                success = await task1;
                if (success == true)
                {
                    // "0" is returned only once a server confirms the delete.
                    return "{\"contract_code\":\"0\"}";
                }
                task1 = null; // 标记已失败
            }
            else
            {
                success = await task2;
                if (success == true)
                {
                    return "{\"contract_code\":\"0\"}";
                }
                task2 = null; // 标记已失败
            }
        }

        // 如果两个任务都失败了
        return "夹?";
    }


    public async Task<string> RequestDiyArbitrageListAsyncV3()
    {
        TimeSpan timeout = TimeSpan.FromMilliseconds(1500);
        // Only the domestic side is asked for the list, with its high-priority connection
        // preferred.
        var highPriorityJson = await RequestDiyArbitrageListAsyncV3(
            QuoteConnectionManager.HighPriorityServiceConnection ?? QuoteConnectionManager.ServiceConnection,
            timeout);
        if (IsValidDiyArbitrageListResponse(highPriorityJson))
        {
            return highPriorityJson;
        }

        // The fallback reply is built from the local store and stamped with UTC shifted by eight
        // hours, formatted by DateTime.ToString under the current culture.
        var timestamp = DateTime.UtcNow.AddHours(8).ToString();
        var contractInfos = await diyNightArbitrageStore.GetContractInfosAsync();
        return $"{{\"contract_list\":[{string.Join(",", contractInfos.Select(info => info.ToJSON()))}],\"server_time_stamp\":\"{timestamp}\"}}";
    }
}
