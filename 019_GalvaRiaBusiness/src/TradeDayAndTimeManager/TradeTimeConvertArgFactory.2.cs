/*
 * Builds a ConvertTimeArg that pairs a source time zone and daylight flag with a target pair. One
 * overload looks the source pair up from a security through TimeZoneMarketInfoService, and the
 * other takes it as given. Both choose the target the same way.
 */
using System;

namespace GalvaRia.Business.TradeDayAndTimeManager
{
    public static class TradeTimeConvertArgFactory
    {
        public static GalvaRia.Model.ConvertTimeArg GetTimeConvertArg(GalvaRia.Model.Security sourceSecurity, bool showExchangeTime, GalvaRia.Model.Security targetSecurity)
        {
            GalvaRia.Model.ConvertTimeArg convertTimeArg = new GalvaRia.Model.ConvertTimeArg();
            convertTimeArg.TimeZone = TimeZoneMarketInfoService.instance.GetTimeZone(sourceSecurity);
            convertTimeArg.IsDayLight = TimeZoneMarketInfoService.instance.GetTimeDayLights(sourceSecurity);

            // When exchange time is shown, the target comes from targetSecurity. Otherwise the
            // target is the fixed value -28800 with daylight off, and targetSecurity is not read.
            if (showExchangeTime == true)
            {
                convertTimeArg.TimeZoneConvert = TimeZoneMarketInfoService.instance.GetTimeZone(targetSecurity);
                convertTimeArg.IsDayLightConvert = TimeZoneMarketInfoService.instance.GetTimeDayLights(targetSecurity);
            }
            else
            {
                convertTimeArg.TimeZoneConvert = -28800;
                convertTimeArg.IsDayLightConvert = false;
            }

            return convertTimeArg;
        }

        /// <summary>
        /// Same target rule as the overload above, for callers that already hold the source zone
        /// and daylight flag.
        /// </summary>
        public static GalvaRia.Model.ConvertTimeArg GetTimeConvertArg(int sourceTimeZone, bool isDayLight, bool showExchangeTime, GalvaRia.Model.Security targetSecurity)
        {
            GalvaRia.Model.ConvertTimeArg convertTimeArg = new GalvaRia.Model.ConvertTimeArg();
            convertTimeArg.TimeZone = sourceTimeZone;
            convertTimeArg.IsDayLight = isDayLight;

            if (showExchangeTime == true)
            {
                convertTimeArg.TimeZoneConvert = TimeZoneMarketInfoService.instance.GetTimeZone(targetSecurity);
                convertTimeArg.IsDayLightConvert = TimeZoneMarketInfoService.instance.GetTimeDayLights(targetSecurity);
            }
            else
            {
                convertTimeArg.TimeZoneConvert = -28800;
                convertTimeArg.IsDayLightConvert = false;
            }

            return convertTimeArg;
        }
    }

}
