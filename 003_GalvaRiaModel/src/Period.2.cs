/*
 * Represents a chart period as an integer id plus a display name. Small ids are the presets
 * declared in Periods; larger ids encode user-defined periods as a unit base plus a count (minute
 * 12288, day 16384, week 20480, month 24576, year 28672). The classification properties, Key,
 * PeriodType and GetCount decode that id, comparing presets with the Periods instances and doing
 * arithmetic on custom ids. Equality, hashing and ordering use only the id, so the name, which
 * Periods may replace, never affects comparisons. GetRealId maps preset ids onto the custom id
 * scheme for storage.
 */
using System;

namespace GalvaRia.Model
{
    /// <summary>
    /// (不用说明看函数名)
    /// </summary>
    ///<summary>定长周期</summary>

    public class Period : IEquatable<Period>, IComparable<Period>
    {

        // 增加badvalue
        public static Period _bad_value { get; } = new Period(0, "");

        /// <summary>
        /// The shared _bad_value has id 0 and an empty name; a period is bad only when both hold,
        /// so id 0 with a non-empty name is not bad.
        /// </summary>
        public bool IsBad
        {
            get { return string.IsNullOrEmpty(_name) && _periodId == 0; }
        }

        public bool IsOverDay
        {
            // True for ids above the day base and for preset ids 5 through 14 (day, week, month,
            // season, year); e.g. custom 16389 is over a day, while minute id 12293 is not.
            get { return _periodId > 16384 || (_periodId >= Periods.day.Id() && _periodId <= Periods.year.Id()); }
        }

        public bool IsOverWeek
        {
            // Same shape one unit higher: ids above the week base, plus preset week, month, season
            // and year (11 to 14).
            get { return _periodId > 20480 || (_periodId >= Periods.week.Id() && _periodId <= Periods.year.Id()); }
        }

        //连续
        public bool IsMinute
        {
            get
            {
                // Custom minute ids lie strictly between 12288 and 12544; presets 15 to 19 are
                // contiguous, but three_min has id 20 and needs its own test.
                return (_periodId > 12288 && _periodId < 12544) ||
                (_periodId >= Periods.one_min.Id() && _periodId <= Periods.sixty_min.Id()) || _periodId == Periods.three_min.Id();
            }
        }

        public bool IsSecond
        {
            // Preset seconds are ids 21 to 24; ids strictly between 12544 and 16384, the band
            // holding the 12549 to 12574 that GetRealId returns for the second presets, also
            // count, and IsCustom does not treat them as custom.
            get { return (_periodId >= Periods.five_sec.Id() && _periodId <= Periods.thirty_sec.Id()) || (_periodId > 12544 && _periodId < 16384); }
        }

        /// <summary>
        /// 自定义周期：区间id是(12288, 12543)(16384, 16639)(20480, 20735)(24576, 24831)(28672, 28678)
        /// 分钟：周期数字 + 12288
        /// 天线：周期数字 + 16384
        /// 周周期：周期数字 + 20480
        /// 月周期：周期数字 + 24576
        /// 年周期：周期数字 + 28672
        /// </summary>
        public bool IsCustom { get { return (_periodId >= 12288 && _periodId < 12544) || _periodId >= 16384; } }

        /// <summary>
        ///  （周期编码为数字序号）
        /// </summary>
        public string NubmerKey
        {
            get
            {
                // Custom periods have no numeric key; among presets only nine get a code, and
                // trend, tick, year, three_min, the second periods and financial fall through to
                // the empty string.
                if (IsCustom) return string.Empty;
                // Each test uses Equals, which compares ids, so a preset renamed through
                // Periods.SetPeridsName still matches.
                if (this.Equals(Periods.one_min))
                {
                    return "31";
                }
                else if (this.Equals(Periods.five_min))
                {
                    return "32";
                }
                else if (this.Equals(Periods.fifteen_min))
                {
                    return "33";
                }
                else if (this.Equals(Periods.thirty_min))
                {
                    return "34";
                }
                else if (this.Equals(Periods.sixty_min))
                {
                    return "35";
                }
                else if (this.Equals(Periods.season))
                {
                    return "39";
                }
                else if (this.Equals(Periods.month))
                {
                    return "38";
                }
                else if (this.Equals(Periods.week))
                {
                    return "37";
                }
                else if (this.Equals(Periods.day))
                {
                    return "36";
                }
                else
                {
                    return string.Empty;
                }
            }
        }
        /// <summary>
        ///  周期编码为字符串
        /// </summary>
        public string Key
        {
            get
            {
                // Custom ids are checked from the highest base down, so each id falls in the band
                // of the largest base below it; e.g. 24586 gives "MO10" and 12293 gives "M5", the
                // format PeriodCodec.TryParseCustomKey reads back.
                if (IsCustom)
                {
                    if (_periodId > 28672)//年线
                    {
                        return $"Y{( _periodId - 28672)}";
                    }
                    else if (_periodId > 24576)//月线
                    {
                        return $"MO{ _periodId - 24576}";
                    }
                    else if (_periodId > 20480)//周线
                    {
                        return $"W{ _periodId - 20480}";
                    }
                    else if (_periodId > 16384)//日线
                    {
                        return $"D{ _periodId - 16384}";
                    }
                    else if (_periodId > 12288)//分钟
                    {
                        return $"M{ _periodId - 12288}";
                    }
                }
                else
                {
                    // Presets map to fixed strings; candle_financial and any other unlisted id
                    // reach the final empty string.
                    if (this.Equals(Periods.trend))
                    {
                        return "TREND";
                    }
                    else if (this.Equals(Periods.tick))
                    {
                        return "TICK";
                    }
                    else if (this.Equals(Periods.five_sec))
                    {
                        return "S5";
                    }
                    else if (this.Equals(Periods.ten_sec))
                    {
                        return "S10";
                    }
                    else if (this.Equals(Periods.fifteen_sec))
                    {
                        return "S15";
                    }
                    else if (this.Equals(Periods.thirty_sec))
                    {
                        return "S30";
                    }
                    else if (this.Equals(Periods.one_min))
                    {
                        return "M1";
                    }
                    else if (this.Equals(Periods.three_min))
                    {
                        return "M3";
                    }
                    else if (this.Equals(Periods.five_min))
                    {
                        return "M5";
                    }
                    else if (this.Equals(Periods.fifteen_min))
                    {
                        return "M15";
                    }
                    else if (this.Equals(Periods.thirty_min))
                    {
                        return "M30";
                    }
                    else if (this.Equals(Periods.sixty_min))
                    {
                        return "M60";
                    }
                    else if (this.Equals(Periods.season)) //季线的数据库key为“SEAS”
                    {
                        return "SEAS";
                    }
                    else if (this.Equals(Periods.year))
                    {
                        return "YEAR";
                    }
                    else if (this.Equals(Periods.month))
                    {
                        return "MONTH";
                    }
                    else if (this.Equals(Periods.week))
                    {
                        return "WEEK";
                    }
                    else if (this.Equals(Periods.day))
                    {
                        return "DAY";
                    }
                }
                return string.Empty;
            }

        }
        public PeriodTypes PeriodType
        {
            get
            {
                // Custom ids resolve by the same base bands as Key; a custom id never yields
                // Season, since no season base is checked.
                if (IsCustom)
                {
                    if (_periodId > 28672)//年线
                    {
                        return PeriodTypes.Year;
                    }
                    else if (_periodId > 24576)//月线
                    {
                        return PeriodTypes.Month;
                    }
                    else if (_periodId > 20480)//周线
                    {
                        return PeriodTypes.Week;
                    }
                    else if (_periodId > 16384) //天线
                    {
                        return PeriodTypes.Day;
                    }
                    else if (_periodId > 12288)//分钟
                    {
                        return PeriodTypes.Minute;
                    }
                }
                else
                {
                    // Presets group by unit; trend, tick and financial are not listed and end at
                    // Defalt.
                    if (this.Equals(Periods.five_sec) || this.Equals(Periods.ten_sec) || this.Equals(Periods.fifteen_sec) || this.Equals(Periods.thirty_sec))
                    {
                        return PeriodTypes.Second;
                    }
                    else if (this.Equals(Periods.one_min) || this.Equals(Periods.three_min) || this.Equals(Periods.five_min) || this.Equals(Periods.fifteen_min) || this.Equals(Periods.thirty_min) || this.Equals(Periods.sixty_min))
                    {
                        return PeriodTypes.Minute;
                    }
                    else if (this.Equals(Periods.season))
                    {
                        return PeriodTypes.Season;
                    }
                    else if (this.Equals(Periods.year))
                    {
                        return PeriodTypes.Year;
                    }
                    else if (this.Equals(Periods.month))
                    {
                        return PeriodTypes.Month;
                    }
                    else if (this.Equals(Periods.week))
                    {
                        return PeriodTypes.Week;
                    }
                    else if (this.Equals(Periods.day))
                    {
                        return PeriodTypes.Day;
                    }
                }
                return PeriodTypes.Defalt;
            }
        }
        /// <summary>
        /// 判断period是否为空或者无效值
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool IsNullOrBad(Period value)
        {
            // Lets callers test a possibly null reference in one call; IsGood is its negation.
            return value == null || value.IsBad;
        }
        /// <summary>
        /// 判断period是有效值并且不为空
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool IsGood(Period value)
        {
            return !IsNullOrBad(value);
        }
        /// <summary>
        /// _periodId is fixed at construction and drives equality, hashing and ordering; _name can
        /// change later through the internal setter.
        /// </summary>
        private readonly int _periodId;
        private string _name;

        public string name
        {
            get { return _name; }
            // Internal, so only this assembly, such as Periods.SetPeridsName, can rename a period,
            // and shared preset instances are renamed in place for every holder.
            internal set { _name = value; }
        }

        public Period(int priodId, string Name)
        {
            _periodId = priodId;
            _name = Name;
        }
        /// <summary>
        /// 仅用于存储自定义周期，存储时增加对应类型偏移；不可用于释放自定义周期。
        /// </summary>
        /// <returns>自定义周期返回带偏移的存储ID，预置周期返回原ID</returns>
        public int GetRealId()
        {
            // Ids above 12288 are already in the storage scheme and pass through unchanged;
            // presets are mapped below, and ids not listed, such as tick (-2), are returned as
            // they are.
            if (_periodId > 12288)
            {
                return _periodId;
            }
            //43573(分时) -1/43574(Tick) -2
            //5(日线) 16384/11(周线) 20480/12(月线) 24576/13(季线) 24579/14(年线) 28672
            //15(1分钟) 12288/16(5分钟) 12293/17(15分钟) 12303/18(30分钟) 12318/19(60分钟) 12348/20(3分钟线) 12291
            //50（财务）16384
            //21（5秒）12549/22（10秒）12554/23（15秒）12559/24（30秒）12574

            switch (_periodId)
            {
                case -1:
                    return 0;//分时转换
                // Each preset becomes a base plus a count: day 5 becomes the day base 16384 with
                // no offset, season 13 becomes the month base plus 3 (24579), and five_min 16
                // becomes 12288 + 5 = 12293.
                case 5:
                    return 16384;
                case 11:
                    return 20480;
                case 12:
                    return 24576;
                case 13:
                    return 24579;
                case 14:
                    return 28672;
                case 15:
                    return 12288;
                case 16:
                    return 12293;
                case 17:
                    return 12303;
                case 18:
                    return 12318;
                case 19:
                    return 12348;
                case 20:
                    return 12291;//3分钟
                // Financial gets the same storage id as day, 16384, so the two map to one value.
                case 50:
                    return 16384; // 财务
                // Second presets use 12544 plus the second count, e.g. 12544 + 5 = 12549, and 30
                // seconds gives 12574.
                case 21:
                    return 12549;//5秒
                case 22:
                    return 12554;//10秒
                case 23:
                    return 12559;//15秒
                case 24:
                    return 12574;//30秒
                default:
                    return _periodId;
            }
        }

        /// <summary>
        /// 周期id
        /// </summary>
        /// <returns></returns>
        public int Id()
        {
            return _periodId;
        }

        public override string ToString()
        {
            // Returns the current name, so it reflects any rename made through SetPeridsName.
            return _name;
        }

        public static bool operator ==(Period lhs, Period rhs)
        {
            // Two nulls are equal and one null is not; otherwise EqualsHelper compares the two
            // periods.
            if (lhs is null)
            {
                return rhs is null;
            }

            if (rhs is null)
            {
                return false;
            }

            return EqualsHelper(lhs, rhs);
        }

        public static bool operator !=(Period lhs, Period rhs)
        {
            return !(lhs == rhs);
        }

        public bool Equals(Period other)
        {
            return EqualsHelper(this, other);
        }

        public override bool Equals(object obj)
        {
            // Objects that are not a Period, including null, are never equal.
            return obj is Period other && EqualsHelper(this, other);
        }

        private static bool EqualsHelper(Period left, Period right)
        {
            // Check for null.
            if (left is null && right is null)
            {
                return true;
            }

            if (left is null || right is null)
            {
                return false;
            }

            if (left.IsBad && right.IsBad)
            {
                return true;
            }

            if (ReferenceEquals(left, right))
            {
                return true;
            }

            // Names are ignored: two instances with the same id are equal even when named
            // differently, which matches GetHashCode.
            return left._periodId.Equals(right._periodId);
        }

        public int CompareTo(Period other)
        {
            // Orders by raw id, so tick (-2) and trend (-1) sort before day (5), and every custom
            // id sorts after all presets.
            return _periodId.CompareTo(other._periodId);
        }

        public override int GetHashCode()
        {
            return _periodId.GetHashCode();
        }
        /// <summary>
        /// 获取分钟线、5秒线等自定义周期线的长度
        /// </summary>
        /// <returns></returns>
        public int GetCount()
        {
            // Custom ids return their offset from the matching base, e.g. 20483 gives 3 weeks;
            // presets return their built-in length, season counts as 3, and everything else,
            // including day, week, month, year, one_min, trend and tick, returns 1.
            if (IsCustom)
            {
                if (_periodId > 28672)//年线
                {
                    return _periodId - 28672;
                }
                else if (_periodId > 24576)//月线
                {
                    return _periodId - 24576;
                }
                else if (_periodId > 20480)//周线
                {
                    return _periodId - 20480;
                }
                else if (_periodId > 16384)//日线
                {
                    return _periodId - 16384;
                }
                else if (_periodId > 12288)//分钟
                {
                    return _periodId - 12288;
                }
            }
            else
            {
                if (this.Equals(Periods.five_sec))
                {
                    return 5;
                }
                else if (this.Equals(Periods.ten_sec))
                {
                    return 10;
                }
                else if (this.Equals(Periods.fifteen_sec))
                {
                    return 15;
                }
                else if (this.Equals(Periods.thirty_sec))
                {
                    return 30;
                }
                else if (this.Equals(Periods.three_min))
                {
                    return 3;
                }
                else if (this.Equals(Periods.five_min))
                {
                    return 5;
                }
                else if (this.Equals(Periods.fifteen_min))
                {
                    return 15;
                }
                else if (this.Equals(Periods.thirty_min))
                {
                    return 30;
                }
                else if (this.Equals(Periods.sixty_min))
                {
                    return 60;
                }
                else if (this.Equals(Periods.season))
                {
                    return 3;
                }
            }
            return 1;
        }
    }
}
