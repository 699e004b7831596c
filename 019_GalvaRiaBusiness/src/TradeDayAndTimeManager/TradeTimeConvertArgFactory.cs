/*
 * Builds a ConvertTimeArg in two halves. The source side is a time zone and a daylight flag,
 * either looked up from TimeZoneMarketInfoService for a security or passed in by the caller. The
 * target side comes from the target security when showExchangeTime is true, and is otherwise the
 * fixed value -28800 with daylight off.
 */
using GalvaRia.Model;


namespace GalvaRia.Business.TradeDayAndTimeManager
{
	public static class TradeTimeConvertArgFactory
	{
		public static ConvertTimeArg GetTimeConvertArg(Security sourceSecurity, bool showExchangeTime, Security targetSecurity)
		{
			ConvertTimeArg convertTimeArgs = new ConvertTimeArg();
			convertTimeArgs.TimeZone = TimeZoneMarketInfoService.instance.GetTimeZone(sourceSecurity);
			convertTimeArgs.IsDayLight = TimeZoneMarketInfoService.instance.GetTimeDayLights(sourceSecurity);
			if (showExchangeTime)
			{
				convertTimeArgs.TimeZoneConvert = TimeZoneMarketInfoService.instance.GetTimeZone(targetSecurity);
				convertTimeArgs.IsDayLightConvert = TimeZoneMarketInfoService.instance.GetTimeDayLights(targetSecurity);
			}
			else
			{
				// On this path targetSecurity is never read, so the target values do not depend on
				// it.
				convertTimeArgs.TimeZoneConvert = -28800;
				convertTimeArgs.IsDayLightConvert = false;
			}

			return convertTimeArgs;
		}

		/// <summary>
		/// Same as the overload above, except the caller supplies the source zone and daylight flag
		/// instead of having them looked up.
		/// </summary>
		public static ConvertTimeArg GetTimeConvertArg(int sourceTimeZone,bool isDayLight, bool showExchangeTime, Security targetSecurity)
		{
			ConvertTimeArg convertTimeArgs = new ConvertTimeArg();
			convertTimeArgs.TimeZone = sourceTimeZone;
			convertTimeArgs.IsDayLight = isDayLight;
			if (showExchangeTime)
			{
				convertTimeArgs.TimeZoneConvert = TimeZoneMarketInfoService.instance.GetTimeZone(targetSecurity);
				convertTimeArgs.IsDayLightConvert = TimeZoneMarketInfoService.instance.GetTimeDayLights(targetSecurity);
			}
			else
			{
				convertTimeArgs.TimeZoneConvert = -28800;
				convertTimeArgs.IsDayLightConvert = false;
			}

			return convertTimeArgs;
		}
	}
}
