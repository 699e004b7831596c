namespace GalvaRia.Model.Models
{
	/// <summary>
	/// 交易条件大分类枚举。
	/// </summary>
	public enum ConditionEntry
	{
		/// <summary>
		/// 全部 -- 不过滤。
		/// </summary>
		All = 0,

		/// <summary>
		/// 价格。
		/// </summary>
		Price = 1,

		/// <summary>
		/// 时间。
		/// </summary>
		Time = 2,

		/// <summary>
		/// 动态追踪。
		/// </summary>
		DynamicTrack = 3,

		/// <summary>
		/// 保本。
		/// </summary>
		BreakEvent = 4,

		/// <summary>
		/// 止盈开仓。
		/// </summary>
		StopOpen = 5,

		/// <summary>
		/// 条件停。
		/// </summary>
		ConditionAddStopOrder = 6,

		/// <summary>
		/// 自动停。
		/// </summary>
		AutoStop = 7,

		/// <summary>
		/// 委托转反向。
		/// </summary>
		Reverse = 8,

		/// <summary>
		/// 期权。
		/// </summary>
		Option = 9,

		/// <summary>
		/// 委托转仓。
		/// </summary>
		Reposition = 10,

		/// <summary>
		/// This continues the explicit numbering. New entries should be appended after the highest
		/// value rather than renumbered.
		/// </summary>
		SerialOption = 11,

		/// <summary>
		/// This is the current highest value at 12. An unset ConditionEntry is All (0), which means
		/// no filtering.
		/// </summary>
		MaFuture = 12
	}

	/// <summary>
	/// 条件列表分类枚举。
	/// category 分类: 0=未完成; 1=已触发; 2=失效; 3=隐藏。
	/// </summary>
	public enum ConditionListCategory
	{
		/// <summary>
		/// 执行中/等待。
		/// </summary>
		Pending = 0,

		/// <summary>
		/// 已触发/已成交。
		/// </summary>
		Triggered = 1,

		/// <summary>
		/// 失效。
		/// </summary>
		Invalid = 2,

		/// <summary>
		/// 隐藏。
		/// </summary>
		Hidden = 3
	}

	/// <summary>
	/// 条件类型枚举 -- 对应 conditionType。
	/// 取值 0=价格条件; 1=时间条件; 2=价格+时间条件; 3=定时开仓
	/// </summary>
	public enum ConditionType
	{
		/// <summary>
		/// 价格条件 -- 达到目标价格触发。
		/// </summary>
		Price = 0,
		/// <summary>
		/// 时间条件 -- 时间到达触发。
		/// </summary>
		Time = 1,
		/// <summary>
		/// 价格+时间条件 -- 同时满足。
		/// </summary>
		TimePrice = 2,
		/// <summary>
		/// 定时开仓 -- 定时条件。
		/// </summary>
		TimeOpenTrade = 3,
	}

	/// <summary>
	/// 条件状态枚举 -- 对应 state。
	/// 0=运行中; 1=暂停中; 2=已触发; 3=已取消; 4=已过期; 5=错误; 6=已删除。
	/// </summary>
	public enum ConditionStatus
	{
		/// <summary>
		/// 运行中。
		/// </summary>
		Running = 0,
		/// <summary>
		/// 暂停中。
		/// </summary>
		Paused = 1,
		/// <summary>
		/// 已触发。
		/// </summary>
		Triggered = 2,
		/// <summary>
		/// 已取消。
		/// </summary>
		Canceled = 3,
		/// <summary>
		/// 已过期。
		/// </summary>
		Expired = 4,
		/// <summary>
		/// 错误状态。
		/// </summary>
		Error = 5,
		/// <summary>
		/// 已删除。
		/// </summary>
		Deleted = 6,
	}

	/// <summary>
	/// 条件有效期枚举 -- 对应 validity(当日/十天/一个月/长期)。
	/// </summary>
	public enum ConditionValidPeriod
	{
		/// <summary>
		/// 当日。
		/// </summary>
		CurrentTradingDay = 1,
		/// <summary>
		/// 十天。
		/// </summary>
		TenDays = 10,

		/// <summary>
		/// 一个月。
		/// </summary>
		ThirtyDays = 30,
		/// <summary>
		/// 长期。
		/// </summary>
		Forever = 365,
	}
}
