/*
 * Remembers which server and profile pairs have been rejected for license result 3, and shows the
 * expired dialog at most once at a time. showingDialog is taken by compare-and-exchange and reset
 * in finally.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Ralmevik.Core.Utils
{
    public static class OfficeLicenseState
    {
        static readonly HashSet<string> rejected = new HashSet<string>(StringComparer.Ordinal);
        static readonly object sync = new object();
        static int showingDialog;
        /// <summary>
        /// Joins with a newline, so server "s1" and profile "p" give "s1\np".
        /// </summary>
        static string Key(string server, string profile) => server + "\n" + profile;

        public static bool IsRejected(string server, string profile)
        {
            lock (sync) return rejected.Contains(Key(server, profile));
        }

        // Called after a successful renewal: the next request should try server again.
        public static void Allow(string server, string profile)
        {
            lock (sync) rejected.Remove(Key(server, profile));
        }

        public static void Clear()
        {
            lock (sync) rejected.Clear();
        }

        /// <summary>
        /// Only result 3 is handled and returns true. A first rejection, or any user-initiated
        /// request, shows the dialog if none is open, and the pair stays rejected. If a dialog is
        /// already open, a first rejection is released again. A dialog that throws also releases a
        /// first rejection, then rethrows.
        /// </summary>
        public static async Task<bool> HandleResultAsync(string server, string profile, int result, bool userInitiated, Func<Task> showExpired)
        {
            if (result != 3) return false;
            bool firstRejection;
            lock (sync) firstRejection = rejected.Add(Key(server, profile));
            if ((userInitiated || firstRejection) && Interlocked.CompareExchange(ref showingDialog, 1, 0) == 0)
            {
                try { await showExpired(); }
                catch
                {
                    // Forget the rejection so the next request tries the server again.
                    if (firstRejection) Allow(server, profile);
                    throw;
                }
                finally { Interlocked.Exchange(ref showingDialog, 0); }
            }
            else if (firstRejection)
                Allow(server, profile);
            return true;
        }
    }
}
