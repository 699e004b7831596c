/*
 * Builds the display item for one exchange-traded option alert in the watch-assist panel. The
 * constructor copies the base alert fields, picks a brush key from the alert kind, attaches the
 * quote field dictionary and calls UpdateFieldsValue. UpdateFieldsValue turns that dictionary into
 * typed name, call/put, position, volume, amount, expiry, strike and latest price, then derives
 * moneyness from strike versus latest price. GetFieldValue maps a requested quote field to the
 * value shown in Row1/Row2, mixing copied base fields with derived ones. QuoteFieldsDic is the
 * shared state, and UpdateFieldsValue must run again after it changes for the typed properties to
 * follow.
 */
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Model;
using System;
using System.Collections.Generic;
using System.Globalization;
using GalvaRia.Util;
using QuoteField = GalvaRia.Model.QuoteField;

namespace GalvaRia.Business.WatchAssist;

/// <summary>
/// 异动盯盘面板 -- 场内期权异动数据项
/// 负责合并行情二期字段（option_expire_day/option_exercise_price/option_callput_flag/position 等）
/// 并驱动 Row1 / Row2 的展示
/// </summary>
public class OptionWatchAssistItemModel : WatchAssistItemDataModel
{
    private string _name;
    private WatchAssistKey _optionMoneyType;
    private WatchAssistKey _optionKindType;
    private double _position;
    private double _dayTransactionCount;
    private double _dayTransactionAmount;
    private DateTime _optionExpireDate;
    private double _optionExercisePrice;
    private double _latestPrice;

    /// <summary>
    /// 行情字段是否无效（为空或缺少最新价）
    /// </summary>
    public bool IsFieldsInValid
    {
        get
        {
            // Only the latest price is checked; other missing fields leave this false and show as
            // NaN or defaults.
            return QuoteFieldsDic.Count == 0 || !QuoteFieldsDic.ContainsKey(QuoteFields.latest);
        }
    }

    /// <summary>
    /// 是否为 UCFS 期权
    /// </summary>
    public bool IsUCFSOption { get; set; }

    #region 重写

    public override string Name
    {
        get => _name;
        set => _name = value;
    }

    #endregion

    #region alreadyUpdateField

    /// <summary>
    /// 价值状态：实值、虚值或平值
    /// </summary>
    public WatchAssistKey OptionMoneyType => _optionMoneyType;

    /// <summary>
    /// 期权类型： 认购期权或认沽期权
    /// </summary>
    public WatchAssistKey OptionKindType => _optionKindType;

    /// <summary>
    /// 持仓量
    /// </summary>
    public double Position => _position;

    /// <summary>
    /// 日成交量
    /// </summary>
    public double DayTransactionCount => _dayTransactionCount;

    /// <summary>
    /// 日成交额
    /// </summary>
    public double DayTransactionAmount => _dayTransactionAmount;

    /// <summary>
    /// 合约到期日
    /// </summary>
    public DateTime OptionExpireDate => _optionExpireDate;

    /// <summary>
    /// 行权价
    /// </summary>
    public double OptionExercisePrice => _optionExercisePrice;

    /// <summary>
    /// 最新价
    /// </summary>
    public double LatestPrice => _latestPrice;

    /// <summary>
    /// 到期剩余自然日（无到期日时为 -1，已到期为 0）
    /// </summary>
    public int DaysLeft
    {
        get
        {
            // MinValue is the marker UpdateFieldsValue leaves when no expiry parsed. Both dates
            // are at midnight, so the cast gives whole days: an expiry three days ahead gives 3,
            // and one already passed gives 0.
            if (_optionExpireDate == DateTime.MinValue)
                return -1;
            var days = (int)(_optionExpireDate - DateTime.Today).TotalDays;
            return days < 0 ? 0 : days;
        }
    }

    /// <summary>
    /// 异动状态对应的背景笔刷资源键，由构造函数根据 UnusualName 解析
    /// </summary>
    public string BrushKey { get; set; }

    #endregion

    /// <summary>
    /// Public field shared with callers; the constructor replaces it with the caller's dictionary
    /// by reference, so later edits to that dictionary show once UpdateFieldsValue is rerun.
    /// </summary>
    public Dictionary<QuoteField, object> QuoteFieldsDic = new Dictionary<QuoteField, object>();

    public OptionWatchAssistItemModel()
    {
    }

    /// <summary>
    /// 基于基础行情数据与二期字段构建
    /// </summary>
    public OptionWatchAssistItemModel(
        WatchAssistItemDataModel itemDataModel,
        Dictionary<QuoteField, object> field)
    {
        Time = itemDataModel.Time;
        Timestamp = itemDataModel.Timestamp;
        Name = itemDataModel.Name;
        UnusualName = itemDataModel.UnusualName;
        FullCode = itemDataModel.FullCode;
        UnusualColor = itemDataModel.UnusualColor;
        TransactionCount = itemDataModel.TransactionCount;
        TransactionAmount = itemDataModel.TransactionAmount;
        OpenVol = itemDataModel.OpenVol;
        Security = itemDataModel.Security;
        DelayedTime = itemDataModel.DelayedTime;
        // Decided once from the alert kind; it is not recomputed if UnusualName changes later.
        BrushKey = ResolveUnusualBrushKey(itemDataModel.UnusualName);
        IsUCFSOption = false;

        // With null, the empty initial dictionary stays, so every typed value falls back to its
        // default and IsFieldsInValid is true.
        if (field != null)
        {
            QuoteFieldsDic = field;
        }

        // This overwrites the Name copied above, since UpdateFieldsValue always assigns _name from
        // security_name or "--".
        UpdateFieldsValue();
    }

    private static string ResolveUnusualBrushKey(WatchAssistKey unusualName)
    {
        // Rise kinds map to the rise brush, fall kinds to the fall brush, and all other kinds to
        // the plain security-name brush.
        return unusualName switch
        {
            WatchAssistKey.BigBuy or WatchAssistKey.RiseQuickly => "Brush.DataRise",
            WatchAssistKey.BigSell or WatchAssistKey.FallQuickly => "Brush.DataFall",
            _ => "Brush.SecurityName"
        };
    }

    /// <summary>
    /// 根据二期字段字典刷新展示值
    /// </summary>
    public void UpdateFieldsValue()
    {
        if (QuoteFieldsDic.TryGetValue(QuoteFields.security_name, out var nameObj))
        {
            // A key present with a null value gives an empty name, while a missing key gives the
            // "--" placeholder.
            _name = nameObj?.ToString() ?? string.Empty;
        }
        else
        {
            _name = "--";
        }

        if (QuoteFieldsDic.TryGetValue(QuoteFields.option_callput_flag, out var flagObj))
        {
            var flag = flagObj?.ToString() ?? string.Empty;
            // Only exactly "C" marks a call; any other value, including empty, becomes a put,
            // whereas a missing key defaults to call.
            _optionKindType = flag == "C" ? WatchAssistKey.CallOption : WatchAssistKey.PutOption;
        }
        else
        {
            _optionKindType = WatchAssistKey.CallOption;
        }

        // Values go through ToString and double.TryParse so boxed numbers and numeric strings both
        // work; a missing or unparsable value becomes NaN rather than 0. The same pattern repeats
        // for the fields below.
        if (QuoteFieldsDic.TryGetValue(QuoteFields.position, out var posObj)
            && double.TryParse(posObj?.ToString(), out var pos))
        {
            _position = pos;
        }
        else
        {
            _position = double.NaN;
        }

        if (QuoteFieldsDic.TryGetValue(QuoteFields.TransactionVolume, out var cntObj)
            && double.TryParse(cntObj?.ToString(), out var cnt))
        {
            _dayTransactionCount = cnt;
        }
        else
        {
            _dayTransactionCount = double.NaN;
        }

        if (QuoteFieldsDic.TryGetValue(QuoteFields.transaction_amount, out var amtObj)
            && double.TryParse(amtObj?.ToString(), out var amt))
        {
            _dayTransactionAmount = amt;
        }
        else
        {
            _dayTransactionAmount = double.NaN;
        }

        var expireDate = DateTime.MinValue;
        if (QuoteFieldsDic.TryGetValue(QuoteFields.option_exercise_day, out var expObj))
        {
            // Expiry is read from option_exercise_day in yyyyMMdd form; on failure TryParseExact
            // leaves expireDate at MinValue, which DaysLeft and GetFieldValue treat as no expiry.
            DateTime.TryParseExact(expObj?.ToString(), "yyyyMMdd", null, DateTimeStyles.None, out expireDate);
        }

        _optionExpireDate = expireDate;

        if (QuoteFieldsDic.TryGetValue(QuoteFields.option_exercise_price, out var exerObj)
            && double.TryParse(exerObj?.ToString(), out var exer))
        {
            _optionExercisePrice = exer;
        }
        else
        {
            _optionExercisePrice = double.NaN;
        }

        if (QuoteFieldsDic.TryGetValue(QuoteFields.latest, out var latestObj)
            && double.TryParse(latestObj?.ToString(), out var lp))
        {
            _latestPrice = lp;
        }
        else
        {
            _latestPrice = double.NaN;
        }

        // Comparisons with NaN are false, so if strike or latest price is missing the option is
        // classed as FlatValeOption. Example: a call with strike 2.5 and latest 2.8 is in the
        // money, while a put with the same prices is out of the money.
        if (_optionKindType == WatchAssistKey.CallOption)
        {
            if (_optionExercisePrice < _latestPrice)
                _optionMoneyType = WatchAssistKey.InTheMoneyOption;
            else if (_optionExercisePrice > _latestPrice)
                _optionMoneyType = WatchAssistKey.OutOfMoneyOption;
            else
                _optionMoneyType = WatchAssistKey.FlatValeOption;
        }
        else
        {
            if (_optionExercisePrice > _latestPrice)
                _optionMoneyType = WatchAssistKey.InTheMoneyOption;
            else if (_optionExercisePrice < _latestPrice)
                _optionMoneyType = WatchAssistKey.OutOfMoneyOption;
            else
                _optionMoneyType = WatchAssistKey.FlatValeOption;
        }
    }

    /// <summary>
    /// 通过字段取得对应展示值（供 Row1/Row2 投影使用）
    /// </summary>
    public new object GetFieldValue(QuoteField field)
    {
        // Declared with new, so this lookup is reached only through a reference typed as this
        // class; a call through the base type runs the base method. Null and unmatched fields give
        // null.
        if (field == null)
        {
            return null;
        }

        if (field.Equals(QuoteFields.security_name))
        {
            return Name;
        }

        if (field.Equals(QuoteFields.TimeStamp))
        {
            // Formatted from the copied alert Time, not from any quote field.
            return Time.ToString("yyyy/MM/dd HH:mm:ss");
        }

        if (field.Equals(QuoteFields.transaction_amount))
        {
            return TransactionAmount;
        }

        if (field.Equals(QuoteFields.transaction_count))
        {
            return TransactionCount;
        }

        if (field.Equals(QuoteFields.open_vol))
        {
            // 异常交易量：大单异动使用交易额
            if (UnusualName == WatchAssistKey.BigBuy || UnusualName == WatchAssistKey.BigSell)
            {
                return TransactionAmount;
            }

            return OpenVol;
        }

        if (field.Equals(QuoteFields.rise_percentage))
        {
            // 异常幅度：大单异动使用交易笔数
            if (UnusualName == WatchAssistKey.BigBuy || UnusualName == WatchAssistKey.BigSell)
            {
                return TransactionCount;
            }

            return TransactionAmount;
        }

        if (field.Equals(QuoteFields.unusual_type))
        {
            return UnusualName.GetEnumDescription();
        }

        // This field is matched by ID and display name instead of a QuoteFields constant. A
        // negative DaysLeft, meaning no expiry, returns the string "0"; otherwise the int is
        // boxed, so callers may get either type.
        if (field.FieldID == 900001 && field.DisplayName == "到期剩余天数")
        {
            if (DaysLeft < 0) return "0";
            return DaysLeft;
        }

        if (field.Equals(QuoteFields.option_expire_day))
        {
            // Shown as yyyy-MM-dd, unlike the yyyyMMdd form parsed from the quote data.
            if (OptionExpireDate == DateTime.MinValue)
                return "--";
            return OptionExpireDate.ToString("yyyy-MM-dd");
        }

        return null;
    }
}
