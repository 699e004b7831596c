namespace GalvaRia.Business.Ugc
{
    /// <summary>
    /// 用户配置文件结构中的业务类型节点。
    /// 对应：用户配置.json 中 "futures_diyarbitrage" 这种一级 key。
    /// 一个业务类型下挂多个模块（ModuleList），每个模块维护自己的版本号(Version)。
    /// 与后端 getUGCV4 返回的 biz_type / modules 结构对齐。
    /// </summary>
    class BizTypeModel
    {
        public string BizType { get; set; }     // 如 "futures_diyarbitrage"
        public List<ModuleModel> ModuleList { get; set; } = new List<ModuleModel>(); // 该业务类型下的模块（字段集合）列表
    }

    /// <summary>
    /// Module names are looked up with List.Find, so within one BizTypeModel only the first entry
    /// with a given name is ever read or updated.
    /// </summary>
    class ModuleModel
    {
        public string Module { get; set; }      // 如 "trade_setting"、"contract_list"
        public int Version { get; set; }        // 该模块当前版本，用于下次增量拉取
    }
}
