/*
 * Static helpers that turn account counts into a three-way login state, pin one trade group to the
 * front of the order, and pick the next sequence number.
 */
using GalvaRia.Interface;
using GalvaRia.Model;
using System.Collections.Concurrent;

namespace GalvaRia.TradeCenter
{
    public static class TradeGroupPolicy
    {
        public static bool? ResolveLoginStatus(int totalAccounts, int loggedInAccounts)
        {
            if (totalAccounts <= 0 || loggedInAccounts <= 0)
            {
                return false;
            }

            if (loggedInAccounts >= totalAccounts)
            {
                return true;
            }

            // A partial login, such as 2 of 5 accounts, yields null rather than true or false.
            return null;
        }

        public static List<TradeGroup>? Resequence(List<TradeGroup>? groups, string topGroupID)
        {
            if (groups == null || groups.FindIndex(b => b?.GroupID == topGroupID) < 0)
            {
                return null;
            }

            int sequence = 1;
            foreach (TradeGroup info in groups)
            {
                if (info.GroupID == topGroupID)
                {
                    // Sequences are written onto the caller's objects: the top group takes 0 and
                    // the others take 1, 2 and so on in list order.
                    info.Sequence = 0;
                    continue;
                }

                info.Sequence = sequence;
                sequence++;
            }

            return groups.OrderBy(b => b.Sequence).ToList();
        }

        public static int GetNextSequence(List<TradeGroup>? groups)
        {
            if (groups == null || groups.Count == 0)
            {
                return 0;
            }

            // Sequences 0, 1 and 2 give 3, while an empty list starts at 0.
            return groups.Select(b => b.Sequence).Max() + 1;
        }
    }
}
