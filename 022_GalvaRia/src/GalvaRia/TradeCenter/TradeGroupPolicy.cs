namespace GalvaRia.TradeCenter
{
	using System.Collections.Generic;
	using System.Linq;
	using GalvaRia.Model;

	/// <summary>
	/// 交易组策略工具类
	/// <para>
	/// 纯静态工具方法，不包含任何外部依赖，负责交易组登录状态判定与排序逻辑。
	/// 核心业务流程解耦，便于独立编写和测试单元测试。
	/// </para>
	/// </summary>
	public static class TradeGroupPolicy
	{
		/// <summary>
		/// 根据交易组下账户登录数量判定交易组登录状态
		/// </summary>
		/// <param name="totalAccounts">交易组下被选中的账户总数</param>
		/// <param name="loggedInAccounts">账户已登录的数量</param>
		/// <returns>判定后的状态：true=全部登录下，false=全部未登录，null=部分登录(待定)</returns>
		public static bool? ResolveLoginStatus(int totalAccounts, int loggedInAccounts)
		{
			// 交易组没有账户 或 账户全部未登录 -> 判定为未登录
			if (totalAccounts <= 0 || loggedInAccounts <= 0)
			{
				return false;
			}

			// 账户全部登录 -> 判定为已登录
			if (loggedInAccounts >= totalAccounts)
			{
				// A logged-in count above the total still counts as fully logged in.
				return true;
			}

			// 其余情况(部分登录) -> 返回null，保持登录中间状态
			return null;
		}

		/// <summary>
		/// 调整交易组排序（将指定交易组置顶）
		/// </summary>
		/// <param name="groups">当前交易组列表（可选，缺失时返回null）</param>
		/// <param name="topGroupID">置顶的交易组ID</param>
		/// <returns>按新顺序排列好的交易组列表，参数非法时返回null</returns>
		public static List<TradeGroup> Resequence(List<TradeGroup> groups, string topGroupID)
		{
			// 入参校验：列表为空 或 目标交易组不存在
			if (groups == null || groups.FindIndex(x => x?.GroupID == topGroupID) < 0)
			{
				return null;
			}

			// 重新计算排序值：目标项=0，其余项按原顺序(1→n)
			int seq = 1;
			foreach (var g in groups)
			{
				// Sequences are written onto the caller's objects; e.g. the top group at index 2
				// of four gives 1, 2, 0, 3. Duplicate IDs all get 0 and keep their list order.
				if (g.GroupID == topGroupID)
				{
					g.Sequence = 0;
				}
				else
				{
					g.Sequence = seq;
					seq++;
				}
			}

			// 按新Sequence排序返回，调用方直接覆盖原始列表即可完成排序
			return groups.OrderBy(x => x.Sequence).ToList();
		}

		/// <summary>
		/// 计算新添加交易组的排序值（末尾+1）
		/// </summary>
		/// <param name="groups">当前已有交易组列表</param>
		/// <returns>下一个交易组的Sequence值</returns>
		public static int GetNextSequence(List<TradeGroup> groups)
		{
			if (groups == null || groups.Count == 0)
			{
				return 0;
			}
			
			// Gaps are kept: sequences 0, 1, 4 give 5, not 3.
			return groups.Select(x => x.Sequence).Max() + 1;
		}
	}
}
