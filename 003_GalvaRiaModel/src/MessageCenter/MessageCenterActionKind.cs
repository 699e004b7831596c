namespace GalvaRia.Model.MessageCenter;

public enum MessageCenterActionKind
{
	/// <summary>
	/// None is 0 and the default, meaning no follow-up action.
	/// </summary>
	None = 0,

	/// <summary>
	/// 进入反馈页。
	/// </summary>
	Feedback = 1,

	/// <summary>
	/// 打开系统浏览器。
	/// </summary>
	BrowserUrl = 2
}
