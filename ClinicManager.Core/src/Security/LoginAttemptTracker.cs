using ClinicManager.Core.Time;

namespace ClinicManager.Core.Security
{
    /// <summary>
    /// Tracks login attempts and implements lockout after failed attempts.
    /// </summary>
    public class LoginAttemptTracker
    {
        // WarnThreshold drives the "N attempts left" hint in the error
        // message so the user has a chance to catch their own mistake
        // before the account is locked.
        public const int MaxAttempts = 25;
        /// <summary>
        /// Once the remaining count drops to this value or below, the failure message shows how
        /// many tries are left; with MaxAttempts at 25 the hint first appears after the 20th
        /// failure in the window.
        /// </summary>
        public const int WarnThreshold = 5;
        public const int LockoutMinutes = 15;
        /// <summary>
        /// Only failures newer than now minus this many minutes count toward MaxAttempts, so 25
        /// failures spread over more than 15 minutes never lock the account.
        /// </summary>
        public const int AttemptWindowMinutes = 15; // Time window to count attempts

        /// <summary>
        /// Checks if a username is currently locked out.
        /// </summary>
        public static bool IsLocked(string username)
        {
            lock (_lock)
            {
                // Keys are lowercased with the current culture here and throughout this class, so
                // a null username throws NullReferenceException instead of reporting "not locked".
                if (!_attempts.TryGetValue(username.ToLower(), out var info)) return false;
                if (info.LockoutEnd.HasValue && info.LockoutEnd.Value > ClinicClock.Now) return true;
                // An expired lockout deletes the whole entry, so the failure list starts from
                // empty after the lock period instead of re-locking on the next miss.
                if (info.LockoutEnd.HasValue && info.LockoutEnd.Value <= ClinicClock.Now)
                {
                    // Auto-clear expired lockout
                    _attempts.Remove(username.ToLower());
                    return false;
                }
                return false;
            }
        }

        /// <summary>
        /// Gets remaining lockout time, or null if not locked.
        /// </summary>
        public static TimeSpan? GetRemainingLockoutTime(string username)
        {
            lock (_lock)
            {
                if (!_attempts.TryGetValue(username.ToLower(), out var info)) return null;
                if (info.LockoutEnd.HasValue && info.LockoutEnd.Value > ClinicClock.Now)
                    return info.LockoutEnd.Value - ClinicClock.Now;
                return null;
            }
        }

        /// <summary>
        /// Records a failed login attempt. Locks out after MaxAttempts failures.
        /// </summary>
        public static void RecordFailedAttempt(string username)
        {
            RecordFailedAttempt(username, ClinicClock.Now);
        }

        /// <summary>
        /// This overload takes the time as a parameter so tests can drive the window and lockout
        /// without the real clock.
        /// </summary>
        internal static void RecordFailedAttempt(string username, DateTime now)
        {
            lock (_lock)
            {
                var key = username.ToLower();
                if (!_attempts.TryGetValue(key, out var info))
                {
                    info = new LoginAttemptInfo();
                    _attempts[key] = info;
                }

                // Clean up old attempts outside the window
                info.RecentFailures.RemoveAll(t => t < now.AddMinutes(-AttemptWindowMinutes));
                info.RecentFailures.Add(now);
                info.LastAttempt = now;

                // Every further failure once at or over the limit pushes LockoutEnd forward by
                // another LockoutMinutes from this attempt.
                if (info.RecentFailures.Count >= MaxAttempts)
                {
                    info.LockoutEnd = now.AddMinutes(LockoutMinutes);
                }
            }
        }

        /// <summary>
        /// Clears failed attempts for a username (on successful login).
        /// </summary>
        public static void ClearAttempts(string username)
        {
            lock (_lock)
            {
                _attempts.Remove(username.ToLower());
            }
        }

        /// <summary>
        /// Gets the number of remaining attempts before lockout.
        /// </summary>
        public static int GetRemainingAttempts(string username)
        {
            return GetRemainingAttempts(username, ClinicClock.Now);
        }

        internal static int GetRemainingAttempts(string username, DateTime now)
        {
            lock (_lock)
            {
                if (!_attempts.TryGetValue(username.ToLower(), out var info)) return MaxAttempts;
                // This getter also prunes the list in place under the lock, so reading the count
                // changes the stored state.
                info.RecentFailures.RemoveAll(t => t < now.AddMinutes(-AttemptWindowMinutes));
                return Math.Max(0, MaxAttempts - info.RecentFailures.Count);
            }
        }

        /// <summary>
        /// Gets a user-friendly message about failed attempts.
        ///
        /// Intentionally never names the account: a valid username echoed back
        /// at the caller gives an enumerator exactly the "was this user id
        /// right?" signal it was probing for, with no information added for the
        /// real user — they just typed it.
        /// </summary>
        public static string GetFailedAttemptMessage(string username)
        {
            int remaining = GetRemainingAttempts(username);
            // Zero remaining means this failure reached MaxAttempts and triggered the lock.
            if (remaining <= 0)
            {
                // Said at the moment the account locks. The remaining
                // duration is reported separately via GetRemainingLockoutTime.
                return "حساب به‌خاطر تلاش‌های ناموفق زیاد موقتاً قفل شد. برای بازیابی رمز عبور با پشتیبانی تماس بگیرید یا از طریق وب‌سایت اقدام کنید.";
            }
            else if (remaining <= WarnThreshold)
            {
                return $"نام کاربری یا رمز عبور اشتباه است. {remaining} تلاش باقی‌مانده.";
            }
            return "نام کاربری یا رمز عبور اشتباه است.";
        }

        // Per-user tracking state: time of the last attempt, the lockout end
        // (if any), and the time-stamp of every recent failure.
        private class LoginAttemptInfo
        {
            public DateTime LastAttempt { get; set; }
            public DateTime? LockoutEnd { get; set; }
            public List<DateTime> RecentFailures { get; } = new();
        }

        // Process-wide store, lock-protected so concurrent callers never
        // observe a half-updated entry.
        private static readonly Dictionary<string, LoginAttemptInfo> _attempts = new();
        private static readonly object _lock = new();
    }
}
