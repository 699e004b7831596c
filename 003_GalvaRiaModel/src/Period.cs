/*
 * Period is a value-like chart period identified by an integer id. Small ids are built-in
 * constants; large ids encode a custom unit plus a count as base+count, with bases minute 12288,
 * day 16384, week 20480, month 24576 and year 28672. The classification properties such as
 * IsMinute, IsCustom and PeriodType test either the custom id ranges or compare against the
 * Periods constants. Key and GetCount decode the base+count form by checking the largest base
 * first. Equality, hashing and ordering use the id alone, so the display name never affects
 * identity, and GetRealId maps the built-in constants onto the same numeric scale.
 */
using System;

namespace GalvaRia.Model
{
    public class Period : IEquatable<Period>, System.IComparable<Period>
    {
        /// <summary>
        /// Either a built-in constant such as 5 or -1, or a base+count value for a custom period;
        /// it never changes after construction.
        /// </summary>
        private readonly int _periodId;

        /// <summary>
        /// Shared sentinel with id 0 and an empty name; the parsers hand it out on failure, and
        /// IsBad recognises it.
        /// </summary>
        public static Period _bad_value { get; } = new Period(0,"");
        /// <summary>
        /// Changed only through the internal setter, which Periods.SetPeridsName uses to rename the
        /// shared constants.
        /// </summary>
        private string _name;

        /// <summary>
        /// Both parts are needed: id 0 with a non-empty name is not bad, and neither is an empty
        /// name with a non-zero id.
        /// </summary>
        public bool IsBad => String.IsNullOrEmpty(_name) && _periodId == 0;

        public string name
        {
            get => _name;
            internal set => _name = value;
        }

        public bool IsOverDay
        {
            get
            {
                // Above the day base, every custom unit (day, week, month, year) is at least a day
                // long.
                if (_periodId > 16384)
                {
                    return true;
                }
                // Built-in ids 5 through 14 cover day, week, month, season and year.
                return _periodId >= Periods.day.Id() && _periodId <= Periods.year.Id();
            }
        }

        public bool IsOverWeek
        {
            get
            {
                // Above the week base, only custom week, month and year ids remain.
                if (_periodId > 20480)
                {
                    return true;
                }
                return _periodId >= Periods.week.Id() && _periodId <= Periods.year.Id();
            }
        }

        public bool IsMinute
        {
            get
            {
                // Custom minute ids lie strictly between the minute base and 12544, where the
                // second range starts; for example, 12303 is a 15-minute period.
                if (_periodId > 12288 && _periodId < 12544)
                {
                    return true;
                }
                // Built-in minute constants are ids 15 to 19, plus three_min, whose id 20 falls
                // outside that run.
                return _periodId >= Periods.one_min.Id() && _periodId <= Periods.sixty_min.Id() || _periodId == Periods.three_min.Id();
            }
        }

        public bool IsSecond
        {
            get
            {
                // Ids from 12545 up to just below the day base are second periods, and they are
                // not treated as custom.
                if (_periodId > 12544 && _periodId < 16384)
                {
                    return true;
                }
                // Built-in second constants are ids 21 to 24.
                return _periodId >= Periods.five_sec.Id() && _periodId <= Periods.thirty_sec.Id();
            }
        }

        public bool IsCustom
        {
            get
            {
                // The minute range and everything from the day base upward count as custom; the
                // second range between 12544 and 16384 does not.
                return _periodId >= 12288 && _periodId < 12544 || _periodId >= 16384;
            }
        }

        /// <summary>
        /// Returns a two-character code for nine built-in periods. It returns an empty string for
        /// custom ids and for every other constant, such as trend, tick, three_min, the second
        /// periods and year. Each test goes through Equals, which compares ids only.
        /// </summary>
        public string NubmerKey
        {
            get
            {
                if (IsCustom)
                {
                    return string.Empty;
                }
                else if (Equals(Periods.one_min))
                {
                    return "31";
                }
                else if (Equals(Periods.five_min))
                {
                    return "32";
                }
                else if (Equals(Periods.fifteen_min))
                {
                    return "33";
                }
                else if (Equals(Periods.thirty_min))
                {
                    return "34";
                }
                else if (Equals(Periods.sixty_min))
                {
                    return "35";
                }
                else if (Equals(Periods.season))
                {
                    return "39";
                }
                else if (Equals(Periods.month))
                {
                    return "38";
                }
                else if (Equals(Periods.week))
                {
                    return "37";
                }
                else if (Equals(Periods.day))
                {
                    return "36";
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        public string Key
        {
            get
            {
                // Custom ids are decoded from the highest base down, so each id lands in exactly
                // one unit. For example, 24579 exceeds the month base and gives "MO3", and 16389
                // gives "D5". These prefixes match what PeriodCodec.TryParseCustomKey reads back.
                if (IsCustom)
                {
                    if (_periodId > 28672)
                    {
                        return $"Y{_periodId - 28672}";
                    }
                    else if (_periodId > 24576)
                    {
                        return $"MO{_periodId - 24576}";
                    }
                    else if (_periodId > 20480)
                    {
                        return $"W{_periodId - 20480}";
                    }
                    else if (_periodId > 16384)
                    {
                        return $"D{_periodId - 16384}";
                    }
                    else if (_periodId > 12288)
                    {
                        return $"M{_periodId - 12288}";
                    }
                }
                else
                {
                    // Built-in periods get fixed keys; candle_financial and any unmatched id fall
                    // through to the empty string.
                    if (Equals(Periods.trend))
                    {
                        return "TREND";
                    }
                    else if (Equals(Periods.tick))
                    {
                        return "TICK";
                    }
                    else if (Equals(Periods.five_sec))
                    {
                        return "S5";
                    }
                    else if (Equals(Periods.ten_sec))
                    {
                        return "S10";
                    }
                    else if (Equals(Periods.fifteen_sec))
                    {
                        return "S15";
                    }
                    else if (Equals(Periods.thirty_sec))
                    {
                        return "S30";
                    }
                    else if (Equals(Periods.one_min))
                    {
                        return "M1";
                    }
                    else if (Equals(Periods.three_min))
                    {
                        return "M3";
                    }
                    else if (Equals(Periods.five_min))
                    {
                        return "M5";
                    }
                    else if (Equals(Periods.fifteen_min))
                    {
                        return "M15";
                    }
                    else if (Equals(Periods.thirty_min))
                    {
                        return "M30";
                    }
                    else if (Equals(Periods.sixty_min))
                    {
                        return "M60";
                    }
                    else if (Equals(Periods.season))
                    {
                        return "SEAS";
                    }
                    else if (Equals(Periods.year))
                    {
                        return "YEAR";
                    }
                    else if (Equals(Periods.month))
                    {
                        return "MONTH";
                    }
                    else if (Equals(Periods.week))
                    {
                        return "WEEK";
                    }
                    else if (Equals(Periods.day))
                    {
                        return "DAY";
                    }
                }
                // Reached for unmatched non-custom ids and for a custom id equal to the minute
                // base, which fails every strict comparison above.
                return string.Empty;
            }
        }

        /// <summary>
        /// Uses the same highest-base-first decoding as Key, so the two agree on the unit of a
        /// custom id.
        /// </summary>
        public PeriodTypes PeriodType
        {
            get
            {
                if (IsCustom)
                {
                    if (_periodId > 28672)
                    {
                        return PeriodTypes.Year;
                    }
                    else if (_periodId > 24576)
                    {
                        return PeriodTypes.Month;
                    }
                    else if (_periodId > 20480)
                    {
                        return PeriodTypes.Week;
                    }
                    else if (_periodId > 16384)
                    {
                        return PeriodTypes.Day;
                    }
                    else if (_periodId > 12288)
                    {
                        return PeriodTypes.Minute;
                    }
                }
                else
                {
                    if (Equals(Periods.five_sec)
                        || Equals(Periods.ten_sec)
                        || Equals(Periods.fifteen_sec)
                        || Equals(Periods.thirty_sec))
                    {

                        return PeriodTypes.Second;
                    }
                    else if (Equals(Periods.one_min)
                        || Equals(Periods.three_min)
                        || Equals(Periods.five_min)
                        || Equals(Periods.fifteen_min)
                        || Equals(Periods.thirty_min)
                        || Equals(Periods.sixty_min))
                    {
                        return PeriodTypes.Minute;
                    }
                    else if (Equals(Periods.season))
                    {
                        return PeriodTypes.Season;
                    }
                    else if (Equals(Periods.year))
                    {
                        return PeriodTypes.Year;
                    }
                    else if (Equals(Periods.month))
                    {
                        return PeriodTypes.Month;
                    }
                    else if (Equals(Periods.week))
                    {
                        return PeriodTypes.Week;
                    }
                    else if (Equals(Periods.day))
                    {
                        return PeriodTypes.Day;
                    }
                }
                // Trend, tick, candle_financial and the bad value end up here.
                return PeriodTypes.Defalt;
            }
        }

        /// <summary>
        /// Null and the bad sentinel are treated alike, so callers can test a parser result with
        /// one call.
        /// </summary>
        public static bool IsNullOrBad(Period value)
        {
            if (value == null || value.IsBad)
            {
                return true;
            }
            return false;
        }

        public static bool IsGood(Period value)
        {
            return !IsNullOrBad(value);
        }

        /// <summary>
        /// No validation here; PeriodCodec.CreateCustomPeriod checks the count range before it
        /// builds a custom id.
        /// </summary>
        public Period(int priodId, string Name)
        {
            _periodId = priodId;
            _name = Name;
        }

        /// <summary>
        /// 根据原有声明的周期常量，获取实际的周期数值编号.
        /// </summary>
        /// <returns>周期的数值编号</returns>
        public int GetRealId()
        {
            // Ids above the minute base are already on the real scale and pass through unchanged.
            if (_periodId > 12288)
            {
                return _periodId;
            }else
            {
                // Built-in constants map onto the base+count scale. Five_min (16) becomes 12288+5
                // = 12293, and season (13) becomes 24576+3 = 24579. Day, week, month, year and
                // one_min map to the bare base of their unit. Second constants map above 12544;
                // for example, ten_sec (22) gives 12544+10 = 12554. Trend becomes 0,
                // candle_financial shares the day value, and any other id, including tick's -2, is
                // returned as is.
                switch (_periodId)
                {
                    case -1:
                        return 0;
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
                        return 12291;
                    case 50:
                        return 16384;
                    case 21:
                        return 12549;
                    case 22:
                        return 12554;
                    case 23:
                        return 12559;
                    case 24:
                        return 12574;
                    default:
                        return _periodId;
                }
            }
        }

        /// <summary>
        ///   此函数是获取该周期编码的数值.
        /// </summary>
        public int Id()
        {
            return _periodId;
        }

        /// <summary>
        ///  覆写函数，见基类
        /// </summary>

        public override string ToString()
        {
            return _name;
        }

        /// <summary>
        /// 覆写函数，判断周期是否相等，内部调用静态函数
        /// </summary>
        /// <staticTag>静态标记</staticTag>
        public static bool operator ==(Period lhs, Period rhs)
        {
            // The null checks run first, so EqualsHelper only sees non-null operands from this
            // operator.
            if (lhs is null) return rhs is null;
            if (rhs is null) return false;
            return EqualsHelper(lhs, rhs);
        }

        /// <summary>
        /// 覆写函数，判断周期是否相等，内部调用静态函数
        /// </summary>
        /// <staticTag>静态标记</staticTag>
        public static bool operator !=(Period lhs, Period rhs) => !(lhs == rhs);

        /// <summary>
        ///  覆写函数，里面调用了静态方法EqualsHelper.对象自己作为被判断者，传入的为obj
        /// </summary>
        public bool Equals(Period other) => EqualsHelper(this, other);

        /// <summary>
        /// 覆盖基类的Equals方法
        /// </summary>
        public override bool Equals(object obj) => obj is Period other && EqualsHelper(this, other);

        /// <summary>
        /// Two bad periods are equal; otherwise only the ids are compared. A renamed copy of a
        /// constant therefore still equals it, which keeps equality in line with GetHashCode, since
        /// that hashes only the id.
        /// </summary>
        static private bool EqualsHelper(Period left, Period right)
        {
            if (left is null && right is null) return true;
            if (left is null || right is null) return false;
            if (left.IsBad && right.IsBad) return true;
            if (ReferenceEquals(left, right)) return true;
            return left._periodId.Equals(right._periodId);
        }

        /// <summary>
        /// 实现IComparable<Period>接口函数
        /// </summary>
        public int CompareTo(Period other)
        {
            // Orders by raw id, so built-in constants (small ids) sort before every custom period,
            // and custom periods sort by unit base, then count.
            return _periodId.CompareTo(other._periodId);
        }

        /// <summary>
        /// 覆写函数.
        /// </summary>
        public override int GetHashCode()
        {
            return _periodId.GetHashCode();
        }

        /// <summary>
        /// 获取自定义周期的数值.
        /// </summary>
        public int GetCount()
        {
            // A custom id yields the id minus its unit base; for example, 24583 gives 7 months.
            // Built-in second and minute periods return their multiplier, and season returns 3.
            if (IsCustom)
            {
                if (_periodId > 28672)
                {
                    return _periodId - 28672;
                }
                else if (_periodId > 24576)
                {
                    return _periodId - 24576;
                }
                else if (_periodId > 20480)
                {
                    return _periodId - 20480;
                }
                else if (_periodId > 16384)
                {
                    return _periodId - 16384;
                }
                else if (_periodId > 12288)
                {
                    return _periodId - 12288;
                }
            }
            else
            {

                if (Equals(Periods.five_sec))
                    return 5;
                else if (Equals(Periods.ten_sec))
                    return 10;
                else if (Equals(Periods.fifteen_sec))
                    return 15;
                else if (Equals(Periods.thirty_sec))
                    return 30;
                else if (Equals(Periods.three_min))
                    return 3;
                else if (Equals(Periods.five_min))
                    return 5;
                else if (Equals(Periods.fifteen_min))
                    return 15;
                else if (Equals(Periods.thirty_min))
                    return 30;
                else if (Equals(Periods.sixty_min))
                    return 60;
                else if (Equals(Periods.season))
                    return 3;
            }
            // Day, week, month, year, one_min, trend, tick and any unmatched id count as 1.
            return 1;
        }
    }
}
