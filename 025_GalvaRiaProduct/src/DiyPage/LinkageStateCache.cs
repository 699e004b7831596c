/*
 * Holds the most recent security, account and time-linkage values per group id, so a widget loaded
 * later can pick up its group's current state. Each kind has its own map, a set overwrites the
 * previous value for that group, and nothing is ever removed. Blank group ids are ignored on set
 * and always miss on get.
 */
using GalvaRia.Interface.DiyPage;
using GalvaRia.Model;

namespace GalvaRia.Product.DiyPage;

/// <summary>
/// Stores the latest group-level linkage state for source-loaded widgets.
/// </summary>
public sealed class LinkageStateCache
{
	private readonly Dictionary<string, Security> _groupSecurityStates = new();
	private readonly Dictionary<string, BrokerAccount> _groupAccountStates = new();
	private readonly Dictionary<string, TimeLinkageParam> _groupTimeStates = new();

	public void SetSecurity(string groupId, Security security)
	{
		// Null or bad securities are rejected, and the security is stored as given rather than
		// cloned like accounts and time values.
		if (string.IsNullOrWhiteSpace(groupId) || Security.IsNullOrBad(security))
			return;

		_groupSecurityStates[groupId] = security;
	}

	public bool TryGetSecurity(string groupId, out Security security)
	{
		if (!string.IsNullOrWhiteSpace(groupId)
			&& _groupSecurityStates.TryGetValue(groupId, out var cachedSecurity)
			&& cachedSecurity != null)
		{
			security = cachedSecurity;
			return true;
		}

		// A miss yields Security.BadSecurity rather than null, while the account getter yields
		// null and the time getter a fresh default param.
		security = Security.BadSecurity;
		return false;
	}

	public void SetAccount(string groupId, BrokerAccount account)
	{
		if (string.IsNullOrWhiteSpace(groupId) || account == null)
			return;

		// Cloned on the way in and again on the way out, so a caller editing its own instance
		// cannot change the cached state.
		_groupAccountStates[groupId] = CloneAccount(account);
	}

	public bool TryGetAccount(string groupId, out BrokerAccount account)
	{
		if (!string.IsNullOrWhiteSpace(groupId)
			&& _groupAccountStates.TryGetValue(groupId, out var cachedAccount)
			&& cachedAccount != null)
		{
			account = CloneAccount(cachedAccount);
			return true;
		}

		account = null;
		return false;
	}

	public void SetTime(string groupId, TimeLinkageParam param)
	{
		if (string.IsNullOrWhiteSpace(groupId) || param == null)
			return;

		_groupTimeStates[groupId] = CloneTimeParam(param);
	}

	public bool TryGetTime(string groupId, out TimeLinkageParam param)
	{
		if (!string.IsNullOrWhiteSpace(groupId)
			&& _groupTimeStates.TryGetValue(groupId, out var cachedParam)
			&& cachedParam != null)
		{
			param = CloneTimeParam(cachedParam);
			return true;
		}

		param = new TimeLinkageParam();
		return false;
	}

	/// <summary>
	/// Copies fields as they are, so a null Period or SecurityCode stays null, unlike in
	/// PanelLinkageContext.ToTimeParam.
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

	private static BrokerAccount CloneAccount(BrokerAccount account)
	{
		return account == null
			? null
			: new BrokerAccount(account.CompanyID, account.CounterID, account.AccountID)
			{
				ApiID = account.ApiID,
				Password = account.Password,
				PIN = account.PIN
			};
	}
}
