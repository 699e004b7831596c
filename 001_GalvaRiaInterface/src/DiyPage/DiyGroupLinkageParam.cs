/*
 * Base linkage parameters that place a DIY panel in a layout scope, a container and a numbered
 * group, and answer whether another scope, container or group id matches. DiyGroupId is derived
 * from the scope hash and the group name normalised by DiyGroupNameHelper, and IsSameGroup
 * compares those derived ids. The value -1 and an empty id both mean unset, and unset values never
 * match, not even each other.
 */
using System;

namespace GalvaRia.Interface.DiyPage
{
    /// <summary>
    /// 定制界面的分组联动参数基类
    /// </summary>
    public class DiyGroupLinkageParam
    {
        /// <summary>
        /// 布局作用域 HashCode（通常为 Container 的 GetHashCode）
        /// </summary>
        public int LayoutScopeHashCode { get; set; } = -1;

        /// <summary>
        /// 所属 DIY 容器 HashCode（通常为 DockPanelEx 的 GetHashCode）
        /// </summary>
        public int DiyContainerHashCode { get; set; } = -1;

        /// <summary>
        /// 当前定制界面用户分组的分组名称
        /// </summary>
        public string DiyGroupName { get; set; } = string.Empty;

        /// <summary>
        /// 当前定制界面用户分组的id
        /// </summary>
        public string DiyGroupId
        {
            get
            {
                // Trims the name and keeps it only if it is one of "1" to "9"; e.g. scope 12345
                // with name " 3 " gives "12345_3", while "10" or "" gives an empty id.
                string usualGroupName = DiyGroupNameHelper.NormalizeUsualGroupName(DiyGroupName);
                if (!string.IsNullOrEmpty(usualGroupName))
                {
                    return $"{LayoutScopeHashCode}_{usualGroupName}";
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// 判断是否与当前布局作用域匹配
        /// </summary>
        public bool IsSameLayoutScope(int layoutScopeHashCode)
        {
            // -1 is the default for an unset scope, so an unset value on either side returns false
            // instead of matching another unset value.
            if (LayoutScopeHashCode == -1 || layoutScopeHashCode == -1)
            {
                return false;
            }

            return LayoutScopeHashCode == layoutScopeHashCode;
        }

        /// <summary>
        /// 判断是否与当前 DIY 窗格匹配
        /// </summary>
        public bool IsSameDiyContainer(int diyContainerHashCode)
        {
            // Same -1 rule as the scope check, applied to the container hash.
            if (DiyContainerHashCode == -1 || diyContainerHashCode == -1)
            {
                return false;
            }

            return DiyContainerHashCode == diyContainerHashCode;
        }

        /// <summary>
        /// 判断是否与当前组相同
        /// </summary>
        public bool IsSameGroup(string diyGroupId)
        {
            // DiyGroupId is empty for any name outside 1 to 9, so such parameters never match a
            // group.
            if (string.IsNullOrEmpty(DiyGroupId) || string.IsNullOrEmpty(diyGroupId))
            {
                return false;
            }

            return DiyGroupId == diyGroupId;
        }
    }

}
