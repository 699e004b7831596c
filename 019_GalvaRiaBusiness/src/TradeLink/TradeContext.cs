/*
 * Holds the account, contract, product filter and fill quantity shared by all windows that
 * reference one group instance, raising an event after each field is updated so handlers read the
 * new value. Account and contract events fire only when the new value differs; the product filter
 * fires on its first set, on a change or when forced; the fill quantity fires on every set.
 */
using System;
using Avalonia.Media;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;

namespace GalvaRia.Business.TradeLink;

/// <summary>
/// 交易上下文 — 每个分组组一份，窗口间通过引用共享。
/// </summary>
public class TradeContext
{
    public TradeContext(string name, Color groupColor)
    {
        Name = name;
        GroupColor = groupColor;
    }

    /// <summary>分组名称</summary>
    public string Name { get; }

    /// <summary>分组颜色（头部条显示用）</summary>
    public Color GroupColor { get; }

    private BrokerAccount? _account;
    public BrokerAccount? CurrentAccount
    {
        get => _account;
        set
        {
            // Assigning a value that != treats as equal to the current one raises no
            // AccountChanged.
            if (_account != value)
            {
                _account = value;
                AccountChanged?.Invoke(value);
            }
        }
    }

    private Code_F? _contract;
    public Code_F? CurrentContract
    {
        get => _contract;
        set
        {
            // Compares by exchange and instrument id, so a new Code_F instance for the same
            // contract does not fire ContractChanged.
            if (!IsSameContract(_contract, value))
            {
                _contract = value;
                ContractChanged?.Invoke(value);
            }
        }
    }

    /// <summary>账号变化</summary>
    public event Action<BrokerAccount?>? AccountChanged;

    /// <summary>合约变化</summary>
    public event Action<Code_F?>? ContractChanged;

    private ProductClass _productFilter = ProductClass.Futures;

    /// <summary>当前产品过滤条件</summary>
    public ProductClass CurrentProductFilter => _productFilter;
    public bool HasProductFilter { get; private set; }

    /// <summary>设置产品过滤条件（自动广播变化事件）</summary>
    public void SetProductFilter(ProductClass productFilter, object? source, bool forceNotification = false)
    {
        // Example: on the first call HasProductFilter is false, so setting Futures notifies even
        // though the field already held Futures; a second Futures call notifies only when
        // forceNotification is true.
        var changed = !HasProductFilter || _productFilter != productFilter;
        _productFilter = productFilter;
        HasProductFilter = true;
        if (changed || forceNotification)
            ProductFilterChanged?.Invoke(productFilter, source);
    }

    /// <summary>产品过滤变化（组内同步用；source 用于打破回环）</summary>
    public event Action<ProductClass, object?>? ProductFilterChanged;

    private int _fillQuantity = -1;

    public int FillQuantity
    {
        get => _fillQuantity;
        set
        {
            // No equality check, so setting the same value again still raises FillQuantityChanged.
            _fillQuantity = value;
            FillQuantityChanged?.Invoke(value);
        }
    }

    public event Action<int>? FillQuantityChanged;

    private static bool IsSameContract(Code_F? left, Code_F? right)
    {
        if (ReferenceEquals(left, right))
        {
            return true;
        }

        if (left == null || right == null)
        {
            return false;
        }

        // Example: the same Exchange with "rb2410" and "RB2410" counts as the same contract.
        return left.Exchange == right.Exchange
            && string.Equals(left.InstrumentId, right.InstrumentId, StringComparison.OrdinalIgnoreCase);
    }
}
