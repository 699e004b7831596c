namespace GalvaRia.Interface.SecurityPaintGrid;

/// <summary>
/// 添加类型是需要完成下面的动作
/// 1 修改PaintGridBusinessConfig, 为某种类型的Grid增加类型
/// 2 修改SecurityGridNew代码实现自动生成这种类型
/// 3 分配此类型一个固定值
/// </summary>
public enum PaintGridType
{
    /// <summary>
    /// 获取上次修改过的不能获取原始数据,/// 每种类型的属性和当前属性可以获取共有属性(除了标题),那么从公有属性中获取, /// optionPage optionRank optionWatch 当前结合原始属性获取新的属性,不能从新建立一个，否则图片都是变化的
    /// 不要建立其他类型,仅仅增加一种类型, componentList, MenuList, headerCategory,
    /// 这个类型正常情况下只会在业务配置文件中出现初始化界面变量的时候出现, 其余情况下不会在属性中用到
    /// </summary>
    SecurityPaintGridBase,
    /// <summary>
    /// These get the implicit values 1 to 3. SecurityPaintGridBase is 0, which is also
    /// default(PaintGridType).
    /// </summary>
    SecurityPaintGridOptionPage,
    SecurityPaintGridOptionRank,
    SecurityPaintGridOptionWatch,
}
