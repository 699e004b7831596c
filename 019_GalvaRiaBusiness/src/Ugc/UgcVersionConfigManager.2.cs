/*
 * Keeps the last known UGC version number for each business type and module in a per-user JSON
 * file, so later queries and edits can send it. A lazily created singleton loads the file once.
 * GetVersion reads the in-memory tree, and SetVersion updates it and rewrites the whole file. Both
 * of these, and creation of the singleton, take the same static lock.
 */
using System;
using System.IO;
using System.Collections.Generic;
using GalvaRia.Business.Paths;
using GalvaRia.Business.Authentication;
using GalvaRia.Util;
using GalvaRia.Logging;

namespace GalvaRia.Business.Ugc
{
    public class UgcVersionConfigManager
    {
        // 提供静态单例实例
        private static object _lockObject = new object();
        /// <summary>
        /// Created on first access to Instance, and the constructor reads the file at that moment,
        /// so the loaded data belongs to whichever user identity is current then.
        /// </summary>
        private static UgcVersionConfigManager? _instance = null!;

        private UgcVersionConfigModel _settingConfig;

        /// <summary>
        /// Recomputed on each access from the current user's storage identity, so every save
        /// resolves the path again.
        /// </summary>
        private static string FilePath => AppPaths.GetUgcVersionPath(CurrentUserStorageIdentity.Require(nameof(UgcVersionConfigManager)));

        /// <summary>
        /// 单例实例。首次访问时从配置文件加载；文件不存在或解析失败时以默认配置初始化。
        /// </summary>
        public static UgcVersionConfigManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lockObject)
                    {
                        // The second null check inside the lock stops two threads that both saw
                        // null from each creating an instance.
                        if (_instance == null)
                        {
                            _instance = new UgcVersionConfigManager();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// 构造函数中尝试从指定路径加载配置
        /// </summary>
        private UgcVersionConfigManager()
        {
            if (File.Exists(FilePath))
            {
                // A file that reads back as null falls back to an empty model, the same as a
                // missing file.
                _settingConfig = JsonHelper.ReadJsonFileData<UgcVersionConfigModel>(FilePath, out bool loadSuccess)
                                    ?? new UgcVersionConfigModel();
            }
            else
            {
                _settingConfig = new UgcVersionConfigModel();
            }
        }

        /// <summary>
        /// Returns 0 when either the business type or the module has no entry, for example before
        /// the first SetVersion for that pair.
        /// </summary>
        public int GetVersion(string bizType, string moduleName)
        {
            lock (_lockObject)
            {
                int version = 0;
                BizTypeModel bizTypeModel = _settingConfig.BizTypeList.Find(r => r.BizType == bizType);
                if (bizTypeModel == null)
                {
                    return version;
                }

                ModuleModel moduleModel = bizTypeModel.ModuleList.Find(r => r.Module == moduleName);
                if (moduleModel != null)
                {
                    version = moduleModel.Version;
                }
                return version;
            }
        }

        /// <summary>
        /// Creates missing business-type and module entries on demand, then saves the full model
        /// while still holding the lock, so the file matches memory after each call.
        /// </summary>
        public void SetVersion(string bizType, string moduleName, int version)
        {
            lock (_lockObject)
            {
                BizTypeModel bizTypeModel = _settingConfig.BizTypeList.Find(r => r.BizType == bizType);
                if (bizTypeModel == null)
                {
                    bizTypeModel = new BizTypeModel { BizType = bizType };
                    _settingConfig.BizTypeList.Add(bizTypeModel);
                }

                ModuleModel moduleModel = bizTypeModel.ModuleList.Find(r => r.Module == moduleName);
                if (moduleModel == null)
                {
                    moduleModel = new ModuleModel { Module = moduleName };
                    bizTypeModel.ModuleList.Add(moduleModel);
                }
                moduleModel.Version = version;
                JsonHelper.SaveJsonFile<UgcVersionConfigModel>(_settingConfig, FilePath);
            }
        }
    }

    internal class UgcVersionConfigModel
    {
        public List<BizTypeModel> BizTypeList { get; set; } = new List<BizTypeModel>();
    }
}
