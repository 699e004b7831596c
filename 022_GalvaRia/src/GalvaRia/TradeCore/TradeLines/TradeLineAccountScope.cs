using System;
using System.Collections.Concurrent;
using GalvaRia.Interface.TradeLines;
using GalvaRia.Interface.Trade;
using GalvaRia.Model;

namespace GalvaRia.TradeCore.TradeLines
{
  /// <summary>
  /// TradeLine 계좌 스코프 정책 구현체.
  ///
  /// 글로벌 계좌 키와 그룹별 계좌 키를 각각 별도 필드에 둔다.
  /// 그룹에 지정값이 없으면 글로벌 계좌 키로 폴백한다.
  /// </summary>
  public sealed class TradeLineAccountScope : ITradeLineAccountScope, IDisposable
  {
    /// <summary>
    /// 현재 계좌 정보의 단일 소스.
    /// </summary>
    private readonly ITradeCallerManager _callers;

    /// <summary>
    /// 글로벌 계좌 키. 현재 계좌가 없으면 null.
    /// </summary>
    private volatile string _globalAccountKey;

    /// <summary>
    /// 그룹별 계좌 키.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _groupAccountKeys = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);

    public TradeLineAccountScope(ITradeCallerManager callers)
    {
      _callers = callers;
      // Seed the key so lookups already fall back correctly before any account change arrives.
      _globalAccountKey = ResolveGlobalAccountKey();
      _callers.CurrentAccountChanged += new Action<BrokerAccount>(OnCurrentAccountChanged);
    }
		/// <summary>
		/// 글로벌 계좌 변경 시에는 빈 문자열을,
		/// 그룹별 변경(SetGroupAccount/ClearGroup) 시에는 해당 그룹의 GroupId를 전달한다.
		/// </summary>
		public event Action<string> Changed;

    /// <summary>
    /// Dispose.
    /// </summary>
    public void Dispose()
		{
			_callers.CurrentAccountChanged -= OnCurrentAccountChanged;
		}

    /// <summary>
    /// 계좌 전환시 발생.
    /// </summary>
    private void OnCurrentAccountChanged(BrokerAccount account)
		{
			// Update the key before raising Changed so that listeners calling
			// GetEffectiveAccountKey see the new account. The empty string marks a global change.
			_globalAccountKey = ResolveGlobalAccountKey();
			Changed?.Invoke(string.Empty);
		}

    /// <summary>
    /// 글로벌 계좌 키 산출.
    /// 현재 계좌가 없으면 null.
    /// </summary>
    private string ResolveGlobalAccountKey()
		{
			BrokerAccount account = _callers.CurrentAccount;
			if (account == null) return null;
			return TradeLineDataSource.AccountKey(account);
		}

    /// <summary>
    /// 그룹별 계좌 스코프 설정.
    /// account==null은 스코프 해제(지정값 삭제 → 글로벌 계좌로 폴백).
    /// Changed는 변경 발생시에만 발행한다.
    /// </summary>
    public void SetGroupAccount(string groupId, BrokerAccount account)
		{
			// Blank ids are never stored, so they always resolve to the global key.
			if (string.IsNullOrWhiteSpace(groupId)) return;
			if (account == null)
			{
				// Removing a group that was never set raises nothing.
				if (_groupAccountKeys.TryRemove(groupId, out _))
				{
					Changed?.Invoke(groupId);
				}
				return;
			}
			string newKey = TradeLineDataSource.AccountKey(account);
			// An unchanged key returns without raising Changed, so listeners hear only real
			// changes.
			if (_groupAccountKeys.TryGetValue(groupId, out string existing)
				&& string.Equals(existing, newKey, StringComparison.Ordinal))
			{
				return;
			}
			_groupAccountKeys[groupId] = newKey;
			Changed?.Invoke(groupId);
		}

    /// <summary>
    /// 그룹에 대한 스코프 해제.
    /// </summary>
    public void ClearGroup(string groupId)
    {
      if (!string.IsNullOrWhiteSpace(groupId) && _groupAccountKeys.TryRemove(groupId, out string _))
      {
        Changed?.Invoke(groupId);
      }
    }

		/// <summary>
		/// 해당 그룹이 가진 계좌 정보 가져옴
		/// 지정값이 없는 경우 글로벌 계좌 키 폴백
		/// </summary>
		public string GetEffectiveAccountKey(string groupId)
		{
			if (!string.IsNullOrWhiteSpace(groupId) && _groupAccountKeys.TryGetValue(groupId, out string key))
			{
				return key;
			}
			// Null when no group key is set and there is no current account.
			return _globalAccountKey;
		}
  }
}
