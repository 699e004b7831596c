/*
 * Keeps one process-wide record of which account rights have been reduced, saving it to and
 * reading it from a per-account JSON file whose path comes from ServiceBasePaths. RightDownManager
 * is a lazily created singleton. All reads, writes and deletes share the _filePath field:
 * SaveReduceLevel, GetReduceLevel(account) and DeleteReduceLevel(account) each set it from an
 * account, and the parameterless GetReduceLevel and DeleteReduceLevel then act on whichever path
 * was set last. LastReduceLevel holds the most recent successful read and drives IsCMERightDown.
 */
using GalvaRia.Logging;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Util;
using System.Text.Json;

namespace GalvaRia.ServiceBase
{
    /// <summary>
    /// Serialized as a whole; RightDownInfo lists reduced rights by name and RightDownMessage maps
    /// keys to message text.
    /// </summary>
    public class RightDown
    {
        public string Account { get; set; }
        public List<string> RightDownInfo { get; set; } = new List<string>();
        public Dictionary<string, string> RightDownMessage { get; set; } = new Dictionary<string, string>();
    }

    public class RightDownManager
    {
        private static RightDownManager _instance;
        private string _filePath = string.Empty;
        private static object _locker = new object();
        /// <summary>
        /// Filled in by callers and written out by SaveReduceLevel; it is separate from
        /// LastReduceLevel, so saving does not change what IsCMERightDown reports.
        /// </summary>
        public RightDown ReduceLevelToWrite = new RightDown();
        public RightDown LastReduceLevel;

        public bool IsCMERightDown
        {
            get
            {
                // True only after a read found a record whose list contains "CME_L2"; false while
                // nothing has been read or the file was missing.
                return LastReduceLevel != null && LastReduceLevel.RightDownInfo.Contains("CME_L2");
            }
        }

        public static RightDownManager Instance
        {
            get
            {
                // Double-checked locking: the outer test avoids taking the lock once the instance
                // exists, and the inner test stops two threads that both saw null from building
                // two managers.
                if (_instance == null)
                {
                    lock (_locker)
                    {
                        if (_instance == null)
                            _instance = new RightDownManager();
                    }
                }
                return _instance;
            }
        }

        private RightDownManager()
        {
            // ReduceLevelToWrite was just created with no Account, so this branch is skipped,
            // _filePath stays empty and LastReduceLevel starts as null until
            // GetReduceLevel(account) is called.
            if (!string.IsNullOrEmpty(ReduceLevelToWrite.Account))
            {
                _filePath = ServiceBasePaths.GetReduceLevelPath(ReduceLevelToWrite.Account);
            }

            LastReduceLevel = GetReduceLevel();
            LogHelper.Quote.LogInfo($"RightDownManager.ctor: initialFilePath={_filePath}, hasLastReduceLevel={LastReduceLevel != null}");
        }

        public void SaveReduceLevel()
        {
            if (!string.IsNullOrEmpty(ReduceLevelToWrite.Account))
            {
                // Sets the shared path, so a later parameterless DeleteReduceLevel removes this
                // same file. Nothing is written while Account is null or empty.
                _filePath = ServiceBasePaths.GetReduceLevelPath(ReduceLevelToWrite.Account);
                var json = JsonHelper.SerializeObjectByModel(ReduceLevelToWrite);
                LogHelper.Quote.LogInfo($"RightDownManager.SaveReduceLevel: account={ReduceLevelToWrite.Account}, filePath={_filePath}, rightDownList={string.Join(",", ReduceLevelToWrite.RightDownInfo)}, messageCount={ReduceLevelToWrite.RightDownMessage.Count}");
                LogHelper.Quote.LogInfo($"RightDownManager.SaveReduceLevel: json={json}");
                JsonHelper.SaveJsonFile(ReduceLevelToWrite, _filePath);
            }
        }

        public RightDown GetReduceLevel()
        {
            // Returns null without touching the disk when no account has set a path yet.
            if (string.IsNullOrEmpty(_filePath))
            {
                LogHelper.Quote.LogInfo("RightDownManager.GetReduceLevel: filePath 为空，跳过读取。");
                return null;
            }

            return ReadReduceLevelFile(_filePath, "RightDownManager.GetReduceLevel");
        }

        public void DeleteReduceLevel()
        {
            // 删除 filePath对应的文件
            if (File.Exists(_filePath))
            {
                LogHelper.Quote.LogInfo("RightDownManager.DeleteReduceLevel: deleting filePath=" + _filePath);
                File.Delete(_filePath);
            }
            else
            {
                LogHelper.Quote.LogInfo("RightDownManager.DeleteReduceLevel: file not found, filePath=" + _filePath);
            }
        }

        /// <summary>
        /// 根据用户名获取降级信息（用于共享模式）
        /// </summary>
        /// <param name="accountOrUserName">账户或用户名</param>
        /// <returns>降级信息对象，如果文件不存在则返回null</returns>
        public RightDown GetReduceLevel(string accountOrUserName)
        {
            // Overwrites the shared path and LastReduceLevel, so a miss here clears the cached
            // record and IsCMERightDown becomes false.
            _filePath = ServiceBasePaths.GetReduceLevelPath(accountOrUserName);
            LogHelper.Quote.LogInfo($"RightDownManager.GetReduceLevel(account): account={accountOrUserName}, filePath={_filePath}");
            LastReduceLevel = ReadReduceLevelFile(_filePath, "RightDownManager.GetReduceLevel(account)");
            return LastReduceLevel;
        }

        /// <summary>
        /// 根据用户名删除降级信息
        /// </summary>
        /// <param name="accountOrUserName">账户或用户名</param>
        public void DeleteReduceLevel(string accountOrUserName)
        {
            _filePath = ServiceBasePaths.GetReduceLevelPath(accountOrUserName);
            LogHelper.Quote.LogInfo($"RightDownManager.DeleteReduceLevel(account): account={accountOrUserName}, filePath={_filePath}");
            DeleteReduceLevel();
        }

        private RightDown ReadReduceLevelFile(string filePath, string logSource)
        {
            // A successful read may still give null, which is why the log line below uses
            // null-conditional access and falls back to an empty list and a count of 0.
            var result = JsonHelper.ReadJsonFileData<RightDown>(filePath, out bool success);
            if (success)
            {
                LogHelper.Quote.LogInfo($"{logSource}: read success, filePath={filePath}, account={result?.Account}, rightDownList={string.Join(",", result?.RightDownInfo ?? new List<string>())}, messageCount={result?.RightDownMessage?.Count ?? 0}");
                return result;
            }

            LogHelper.Quote.LogInfo($"{logSource}: read miss, filePath={filePath}");
            return null;
        }

        private void DeleteReduceLevelFile(string filePath, string logSource)
        {
            // Returns with no log for an empty path, where DeleteReduceLevel logs a miss.
            if (string.IsNullOrEmpty(filePath))
            {
                return;
            }

            if (File.Exists(filePath))
            {
                LogHelper.Quote.LogInfo($"{logSource}: deleting filePath={filePath}");
                File.Delete(filePath);
                return;
            }

            LogHelper.Quote.LogInfo($"{logSource}: file not found, filePath={filePath}");
        }
    }
}
