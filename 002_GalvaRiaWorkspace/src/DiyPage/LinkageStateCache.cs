/*
 * Remembers, per group id, the last security, broker account and time-linkage parameters in three
 * separate dictionaries. Setters ignore blank ids and null values, and for securities also bad
 * ones, so such input never overwrites a stored entry. Accounts and time parameters are copied
 * both when stored and when read, so callers cannot change a cached entry through a reference they
 * hold. Securities are stored and returned as the same object.
 */
using System.Collections.Generic;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Model;

namespace GalvaRia.Workspace.DiyPage;

public sealed class LinkageStateCache
{
    private readonly Dictionary<string, Security> _groupSecurityStates = new();

    private readonly Dictionary<string, BrokerAccount> _groupAccountStates = new();

    private readonly Dictionary<string, TimeLinkageParam> _groupTimeStates = new();

    public void SetSecurity(string groupId, Security? security)
    {
        // A null or bad security leaves any earlier entry in place; only RemoveSecurity clears a
        // group.
        if (string.IsNullOrWhiteSpace(groupId) || Security.IsNullOrBad(security))
        {
            return;
        }

        _groupSecurityStates[groupId] = security;
    }

    public bool TryGetSecurity(string groupId, out Security security)
    {
        if (!string.IsNullOrWhiteSpace(groupId) && _groupSecurityStates.TryGetValue(groupId, out var cachedSecurity) && cachedSecurity is not null)
        {
            security = cachedSecurity;
            return true;
        }

        // On a blank id or a miss the out value is BadSecurity, not null.
        security = Security.BadSecurity;
        return false;
    }

    /// <summary>
    /// Unlike the other members this does not screen blank ids, and a null id makes
    /// Dictionary.Remove throw ArgumentNullException.
    /// </summary>
    internal bool RemoveSecurity(string groupId, out Security? security)
    {
        return _groupSecurityStates.Remove(groupId, out security);
    }

    public void SetAccount(string groupId, BrokerAccount account)
    {
        if (string.IsNullOrWhiteSpace(groupId) || account is null)
        {
            return;
        }

        // Storing a copy means later changes to the caller's account object do not reach the
        // cache.
        _groupAccountStates[groupId] = CloneAccount(account);
    }

    public bool TryGetAccount(string groupId, out BrokerAccount? account)
    {
        if (!string.IsNullOrWhiteSpace(groupId) && _groupAccountStates.TryGetValue(groupId, out var cachedAccount) && cachedAccount is not null)
        {
            account = CloneAccount(cachedAccount);
            return true;
        }

        account = null;
        return false;
    }

    public void SetTime(string groupId, TimeLinkageParam param)
    {
        if (string.IsNullOrWhiteSpace(groupId) || param is null)
        {
            return;
        }

        _groupTimeStates[groupId] = CloneTimeParam(param);
    }

    public bool TryGetTime(string groupId, out TimeLinkageParam param)
    {
        if (!string.IsNullOrWhiteSpace(groupId) && _groupTimeStates.TryGetValue(groupId, out var cachedParam) && cachedParam is not null)
        {
            param = CloneTimeParam(cachedParam);
            return true;
        }

        // A miss hands back a fresh default TimeLinkageParam rather than null.
        param = new TimeLinkageParam();
        return false;
    }

    /// <summary>
    /// Only the properties listed here survive a round trip through the cache.
    /// </summary>
    private static TimeLinkageParam CloneTimeParam(TimeLinkageParam param)
    {
        return new TimeLinkageParam
        {
            LayoutScopeHashCode = param.LayoutScopeHashCode,
            DiyContainerHashCode = param.DiyContainerHashCode,
            DiyGroupName = param.DiyGroupName,
            BeginTime = param.BeginTime,
            EndTime = param.EndTime,
            Period = param.Period,
            SecurityCode = param.SecurityCode,
            CrossLinePrice = param.CrossLinePrice,
            MenuIsShowCrossLine = param.MenuIsShowCrossLine
        };
    }

    /// <summary>
    /// The three identifying ids go through the constructor, and ApiID, Password and PIN are copied
    /// by initializer.
    /// </summary>
    private static BrokerAccount? CloneAccount(BrokerAccount? account)
    {
        return account is null
            ? null
            : new BrokerAccount(account.CompanyID, account.CounterID, account.AccountID)
            {
                ApiID = account.ApiID,
                Password = account.Password,
                PIN = account.PIN
            };
    }
}
