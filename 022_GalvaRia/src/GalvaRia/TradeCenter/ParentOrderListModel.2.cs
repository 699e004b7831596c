using System.Collections.Generic;
using GalvaRia.Model;

namespace GalvaRia.TradeCenter;

/// <summary>
/// 부모 주문 리스트를 표현하는 모델 클래스.
/// </summary>
public class ParentOrderListModel
{
    /// <summary>
    /// 부모 주문 항목 리스트를 가져오거나 설정합니다.
    /// </summary>
    public List<ParentOrder> ParentOrderList { get; set; } = new List<ParentOrder>();
}
