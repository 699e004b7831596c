using System;
using System.Collections.Generic;

namespace GalvaRia.CompositeControl
{
    /// <summary>
    /// Basis WebView 运行时允许停留的远端 host 列表。
    /// 1. 列表包含基差页主页面与资源加载域名。
    /// 2. 该列表显式声明后，桥接值与远端 host 的接入边界保持一致。
    /// </summary>
    internal sealed class GalvaRiaBasisWebBridgeObject : GalvaRiaWebBridgeObjectBase
    {
        /// <summary>
        /// Host matching ignores case. The page host and the parent domain are each listed on their
        /// own.
        /// </summary>
        private static readonly HashSet<string> AllowedHostsList = new(StringComparer.OrdinalIgnoreCase)
        {
            "fupage.market-data.example",
            "market-data.example",
        };

        /// <summary>
        /// 桥接对象暴露给 JavaScript 的注入名称。
        /// 基差页通过 <c>Basis</c> 把 Avalonia 能力挂到浏览器侧命名空间。
        /// </summary>
        public override string Name => "Basis";

        /// <summary>
        /// 返回当前桥接对象允许接入的远端 host 白名单。
        /// </summary>
        protected override IReadOnlyCollection<string> AllowedRootHosts => AllowedHostsList;
    }
}
