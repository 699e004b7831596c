/*
 * Derives a device identifier for authentication by hashing the online MAC address with a fixed
 * salt, and forwards the cord lookup to the shared auth core helpers.
 */
using System;
using GalvaRia.AuthCore.Helpers;
using GalvaRia.Logging;
using GalvaRia.Util;

namespace GalvaRia.QuoteCenter.Auth
{
    public static class AuthHelpers
    {
        private const string TrialPassportMacMarker = "00-00-00-00-00-00";
        private const string TrialPassportFingerprintSalt = "000000000000000000000000000000";

        public static string GetImeiForAuth()
        {
            string? macAddress = HardWareHelper.GetOnlineMacAddress();
            try
            {
                // A blank MAC or one equal to the marker constant is replaced by machine name,
                // user name and OS version joined with '|', so such hosts still get a per-machine
                // hash.
                string passportMac = IsTrialPassportMacMarker(macAddress)
                    ? $"{Environment.MachineName}|{Environment.UserName}|{Environment.OSVersion.VersionString}"
                    : macAddress;
                return Md5Helper.GetMD5String($"{passportMac}{TrialPassportFingerprintSalt}");
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError("GetImeiForAuth Error " + ex.ToString());
                // The fallback is the MAC with its dashes removed plus a fixed suffix, and it is
                // not hashed.
                return string.Join("", macAddress.Split('-')) + "AABBCCDDEEFFGGHHIIGG";
            }
        }

        public static string GetCord()
            => AuthCoreHelpers.GetCord();
        private static bool IsTrialPassportMacMarker(string? macAddress)
            => string.IsNullOrWhiteSpace(macAddress)
               || string.Equals(macAddress, TrialPassportMacMarker, StringComparison.OrdinalIgnoreCase);
    }
}
