using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Logging;

namespace GalvaRia.Business.Threading
{
	/// <summary>
	/// 防抖器 - 精确防抖，确保操作不高频重复执行
	///
	/// 🔥 核心功能：
	/// • 精确防抖：用指定key执行delay定制化延迟函数
	/// • Key隔离：不同key之间相互执行不影响 ✅
	///
	/// 🚀 使用场景：
	/// • 搜索框防抖 (等用户停止输入500ms后搜索)
	/// • API请求防抖 (避免频繁调用相同接口)
	/// • 窗口大小调整防抖 (等调整结束后重新布局)
	/// </summary>
	public class Debouncer : IDisposable
	{
		private readonly ConcurrentDictionary<string, CancellationTokenSource> _cancellationTokens = new ConcurrentDictionary<string, CancellationTokenSource>();
		private readonly ConcurrentDictionary<string, Task> _runningTasks = new ConcurrentDictionary<string, Task>();
		private readonly object _lockObject = new object();
		private bool _disposed = false;

		/// <summary>
		/// 执行防抖操作
		///
		/// 💡 使用示例：
		/// debouncer.Debounce("search", async () => await DoSearch(text), TimeSpan.FromMilliseconds(500));
		/// debouncer.Debounce("resize", async () => RelayoutUI(), TimeSpan.FromMilliseconds(300));
		/// </summary>
		/// <param name="key">防抖key，相同key的请求会相互防抖</param>
		/// <param name="action">要执行的异步操作</param>
		/// <param name="delay">延迟时间</param>
		public void Debounce(string key, Func<Task> action, TimeSpan delay)
		{
			// Checked again inside the lock, since Dispose may run between the two checks. After
			// disposal, calls are ignored, not rejected.
			if (_disposed) return;

			if(string.IsNullOrEmpty(key))
				throw new ArgumentException("Key cannot be null or empty", nameof(key));

			if(action == null)
				throw new ArgumentNullException(nameof(action));

			lock(_lockObject)
			{
				if(_disposed) return;

				// 🛑 取消这个key之前的操作 (防抖核心)
				if(_cancellationTokens.TryGetValue(key, out var existingCts))
				{
					// The old source is only cancelled here; its own task disposes it in
					// CleanupKey.
					existingCts.Cancel();
				}

				// 🆕 创建新的取消令牌
				var newCts = new CancellationTokenSource();
				// Replacing the entry makes the new source current, so the cancelled task's
				// cleanup leaves it in place.
				_cancellationTokens[key] = newCts;
				
				// 🚀 启动防抖任务
				var task = Task.Run(async () =>
				{
					try
					{
						await Task.Delay(delay, newCts.Token);

						// Catches a cancel that lands just as the delay ends. Once action starts
						// it runs to completion, since it is given no token.
						if (!newCts.IsCancellationRequested)
						{
							await action();
						}
					}
					catch (OperationCanceledException)
					{
						// 被取消的正常情况，静默处理
					}
					catch (Exception ex)
					{
						// Action failures are logged and swallowed; the caller of Debounce never
						// sees them.
						APMException.AddQuoteExceptionAndLocal(ex, $@"Debouncer action failed for key: {key}", "");
					}
					finally
					{
						CleanupKey(key, newCts);
					}
				});

				_runningTasks[key] = task;
			}
		}

		/// <summary>
		/// 取消某个key尚未执行的防抖操作
		/// </summary>
		/// <param name="key">操作key</param>
		public void Flush(string key)
		{
			// The pending action is dropped, not run early.
			if (_disposed || string.IsNullOrEmpty(key)) return;

			lock(_lockObject)
			{
				// 取消等待中的操作
				if(_cancellationTokens.TryGetValue(key, out var cts))
				{
					cts.Cancel();
				}
			}
		}

		/// <summary>
		/// 清理指定key的资源。
		/// 比较 currentTokenSource 防止误杀新任务：
		/// 如果 A 任务正在跑，B 任务进来了，A 要退出时发现 Token 已经是 B 的了，就不会把 B 删掉。
		/// </summary>
		private void CleanupKey(string key, CancellationTokenSource ownedCts)
		{
			lock(_lockObject)
			{
				if(_cancellationTokens.TryGetValue(key, out var currentTokenSource) && currentTokenSource == ownedCts)
				{
					_cancellationTokens.TryRemove(key, out _);
				}

				try
				{
					ownedCts.Dispose();
				}
				catch
				{
					// Dispose中不抛异常
				}

				// 清理任务记录（实际上任务已经结束了）
				_runningTasks.TryRemove(key, out _);
			}
		}

		/// <summary>
		/// 释放资源
		///
		/// 🧹 清理规则：
		/// • 取消令牌
		/// • 清空任务记录
		/// • 设置disposed标志
		/// </summary>
		public void Dispose()
		{
			if (_disposed) return;

			lock(_lockObject)
			{
				if (_disposed) return;

				_disposed = true;

				// 取消所有正在进行的防抖
				foreach(var cts in _cancellationTokens.Values)
				{
					try
					{
						cts.Cancel();
					}
					catch
					{
						// 取消时不应该抛异常，但为了安全还是catch一下
					}
				}

				// Cleared sources are not disposed here; each cancelled task disposes its own in
				// CleanupKey.
				_cancellationTokens.Clear();
				_runningTasks.Clear();
			}
		}
	}
}
