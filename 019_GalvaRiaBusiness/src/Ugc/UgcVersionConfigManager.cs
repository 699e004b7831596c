/*
 * Keeps a per-user local record of UGC module versions, keyed by business type and module name.
 * The record is loaded from a JSON file once, when the lazily created singleton is first used, and
 * the whole record is written back on every SetVersion. One static lock guards singleton creation
 * as well as all reads and writes.
 */
using System;
using System.IO;
using GalvaRia.Util;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Paths;

namespace GalvaRia.Business.Ugc;

public class UgcVersionConfigManager
{
    // 单例实例
    private static readonly object _lockObject = new();
    private static UgcVersionConfigManager? _instance = null;
    private UgcVersionConfigModel _settingConfig;

    /// <summary>
    /// Resolved from the current user's storage identity on each access, both in the constructor
    /// and on every save.
    /// </summary>
    private static string FilePath =>
        AppPaths.GetUgcVersionPath(CurrentUserStorageIdentity.Require(nameof(UgcVersionConfigManager)));

    // 单例
    public static UgcVersionConfigManager Instance
    {
        get
        {
            if (_instance == null)
            {
                lock (_lockObject)
                {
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
    /// A missing file and a parse that yields null both start from an empty record.
    /// </summary>
    private UgcVersionConfigManager()
    {
        // 初始化配置
        if (File.Exists(FilePath))
            _settingConfig = JsonHelper.ReadJsonFileData<UgcVersionConfigModel>(FilePath, out _) ?? new();
        else
            _settingConfig = new();
    }

    public int GetVersion(string bizType, string moduleName)
    {
        lock (_lockObject)
        {
            // Returns 0 when either the business type or the module has no entry, so 0 means no
            // version is known.
            int version = 0;
            BizTypeModel? bizTypeModel = _settingConfig.BizTypeList.Find(r => r.BizType == bizType);
            if(bizTypeModel == null) return version;
            ModuleModel? moduleModel = bizTypeModel.ModuleList.Find(r => r.Module == moduleName);
            if (moduleModel != null)
            {
                version = moduleModel.Version;
            }
            return version;
        }
    }

    public void SetVersion(string bizType, string moduleName, int version)
    {
        lock (_lockObject)
        {
            // Missing business type and module entries are created on demand. The entire record is
            // then saved while the lock is still held, so concurrent saves cannot interleave.
            BizTypeModel? bizTypeModel = _settingConfig.BizTypeList.Find(r => r.BizType == bizType);
            if (bizTypeModel == null)
            {
                bizTypeModel = new BizTypeModel(){BizType = bizType};
                _settingConfig.BizTypeList.Add(bizTypeModel);
            }
            ModuleModel? moduleModel = bizTypeModel.ModuleList.Find(r => r.Module == moduleName);
            if (moduleModel == null)
            {
                moduleModel = new ModuleModel(){Module = moduleName};
                bizTypeModel.ModuleList.Add(moduleModel);
            }

            moduleModel.Version = version;
            JsonHelper.SaveJsonFile(_settingConfig, FilePath);
        }
    }
    
}
