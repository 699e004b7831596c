/*
 * Decides whether a login belongs to a fixed internal list by exact, case-sensitive lookup in two
 * hash sets, one of user IDs and one of user names. IsInner tries the ID against the ID set, then
 * tries both the name and the account against the name set. CanAccessInnerFeatureByLoginInput
 * checks trimmed login input against the name set only.
 */
using System.Collections.Generic;

namespace GalvaRia.QuoteCenter.Auth
{
    public static class InnerUser
    {
        private static readonly HashSet<string> InnerUserIdSet = new HashSet<string>
        {
            "327874435",
            "629291313",
            "520262966",
            "370746416",
            "223603787",
            "516314676",
            "219952270",
            "270970429",
            "416129614",
            "494043981",
            "467137062",
            "202339495",
            "351184188",
            "400408374"
        };

        private static readonly HashSet<string> InnerUserNameSet = new HashSet<string>
        {
            "hjtester02",
            "hjjtester02",
            "hjtester01",
            "staff_user01",
            "staff_user02",
            "staff_user03",

            "HSL2_test1",       //test
            "HSL2_test2",       //test
            "qht_tester18",      //test
            "qh_level2",
            "staff_user04",
            "staff_user05",
            "staff_user06",
            "staff_user07",
            "staff_user08",
            "staff_user09",
            "staff_user10",
            "staff_user11",
            "staff_user12",
            "tdtester1"
        };

        public static bool IsInner(string userID, string userName, string userAccount)
        {
            // Blank arguments are skipped rather than failing the check; values are not trimmed
            // here, so a padded name does not match.
            if (!string.IsNullOrWhiteSpace(userID) && IsInnerUserId(userID))
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(userName) && IsInnerUserName(userName))
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(userAccount) && IsInnerUserName(userAccount))
            {
                return true;
            }

            return false;
        }

        public static bool CanAccessInnerFeatureByLoginInput(string loginInput)
        {
            if (string.IsNullOrWhiteSpace(loginInput))
            {
                return false;
            }

            // Only the name set is consulted, so an ID typed as login input returns false.
            var normalizedInput = loginInput.Trim();
            return IsInnerUserName(normalizedInput);
        }

        private static bool IsInnerUserId(string userId)
        {
            return InnerUserIdSet.Contains(userId);
        }

        private static bool IsInnerUserName(string userName)
        {
            return InnerUserNameSet.Contains(userName);
        }
    }
}
