/*
 * Turns plain sync counters and flags into one indicator state with its Persian texts, using an
 * ordered chain of checks in Describe where the first match wins. FormatLastSync supplies the
 * last-sync label that every view carries, DescribeBlockingBanner adds an optional top banner, and
 * Notes and Fa build the count phrases with Persian digits.
 */
namespace ClinicManager.Services.Sync;

/// <summary>What the sync indicator shows, fully decided by one pure function (SyncHealthPresenter.Describe)
/// so the rules about "online but NOT fully synced" can never drift between the main window and tray.</summary>
public enum SyncHealthLevel
{
    /// <summary>Connected, and every pushed change is applied in the cloud.</summary>
    Synced,
    /// <summary>Connected, but some local changes are still queued to upload.</summary>
    Pending,
    /// <summary>Needs the user's action: an update or online login is required, the pull failed, or local changes
    /// were refused/held by the server and the app shows the OLD value until this is resolved. Clickable: the message
    /// names what to do.</summary>
    Attention,
    /// <summary>Connected, but this client has never completed a sync (no clinic data received yet).</summary>
    NotHydrated,
    /// <summary>Pending local changes while offline — data is safe locally and uploads on reconnect.</summary>
    OfflineWithPending,
    /// <summary>Offline, nothing pending.</summary>
    Offline,
    AccountOffline,
}

/// <summary>Decides the sync indicator texts from plain values.</summary>
public static class SyncHealthPresenter
{
    /// <summary>A last sync older than this counts as stale.</summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Checks run in this order: update block, online login, pull error, busy retry, offline, never
    /// synced, pending, not applied, synced. Reordering them changes which message wins; for
    /// example, pending=3 with isOnline=false returns OfflineWithPending showing "۳ تغییر ارسال
    /// نشده".
    /// </summary>
    public static SyncHealthView Describe(int pending, int failed, int rejected, int conflicts, bool isOnline,
        bool hasRealToken, DateTime? lastSync, DateTime now, string? pullError = null, bool onlineLoginRequired = false,
        int heldOnServer = 0, bool blockedByUpdate = false, bool pullBusyRetryPending = false)
    {
        // An online client without a real token counts as disconnected and takes the offline
        // branches below.
        bool connected = isOnline && hasRealToken;
        string lastSyncText = FormatLastSync(lastSync, now);
        // Stale when there was never a sync or the last one is more than 30 minutes old; lastSync
        // 10:00 with now 10:31 is stale.
        bool stale = !lastSync.HasValue || now - lastSync.Value > StaleAfter;
        // Each count is clamped at zero so a negative counter cannot cancel out the others;
        // failed=-2 with rejected=3 gives 3, not 1.
        int notApplied = Math.Max(0, conflicts) + Math.Max(0, failed) + Math.Max(0, rejected) + Math.Max(0, heldOnServer);

        if (blockedByUpdate)
        {
            return new SyncHealthView(SyncHealthLevel.Attention,
                "ارسال متوقف — به\u200Cروزرسانی لازم",
                "به\u200Cروزرسانی لازم",
                "سرور اطلاعات این نسخه از برنامه را نمی\u200Cپذیرد؛ تا به\u200Cروزرسانی، هیچ تغییری از این رایانه به سرور و اپ درمانگرها نمی\u200Cرسد. تغییرات روی همین رایانه محفوظ\u200Cاند.",
                lastSyncText, true);
        }
        if (onlineLoginRequired)
        {
            return new SyncHealthView(SyncHealthLevel.Attention,
                "ورود آنلاین لازم است",
                "ورود آنلاین",
                "اتصال برقرار است؛ برای ورود آنلاین روی این وضعیت کلیک کنید. تغییرات محلی محفوظ\u200Cاند.",
                lastSyncText, stale);
        }
        // A pull error only shows while connected; when disconnected, it falls through to the
        // offline states instead.
        if (!string.IsNullOrWhiteSpace(pullError) && connected)
        {
            return new SyncHealthView(SyncHealthLevel.Attention, "دریافت اطلاعات ناموفق", "دریافت ناقص", pullError,
                lastSyncText, stale);
        }
        // Only used when nothing is unapplied; otherwise the later pending or not-applied checks
        // report the real problem.
        if (pullBusyRetryPending && connected && notApplied == 0)
        {
            return new SyncHealthView(SyncHealthLevel.Pending,
                "همگام\u200Cسازی کمی بعد دوباره تلاش می\u200Cکند",
                "در انتظار همگام\u200Cسازی",
                "ثبت اطلاعات در حال انجام است؛ همگام\u200Cسازی خودکار دوباره تلاش می\u200Cکند. می\u200Cتوانید به کارتان ادامه دهید.",
                lastSyncText, stale);
        }
        if (!connected)
        {
            if (pending > 0)
            {
                return new SyncHealthView(SyncHealthLevel.OfflineWithPending,
                    "آفلاین — " + Fa(pending) + " تغییر ارسال نشده",
                    "آفلاین",
                    "این تغییرات فقط روی همین رایانه ثبت شده است. تا اتصال به اینترنت برقرار نشود، درمانگرها و مدیر در اپ آن\u200Cها را نمی\u200Cبینند.",
                    lastSyncText, stale);
            }
            return new SyncHealthView(SyncHealthLevel.Offline, "آفلاین", "آفلاین", "اتصال به سرور برقرار نیست",
                lastSyncText, false);
        }
        // Reached only when connected, so this means online but no clinic data has ever arrived.
        if (!lastSync.HasValue)
        {
            return new SyncHealthView(SyncHealthLevel.NotHydrated,
                "همگام\u200Cسازی نشده",
                "آنلاین – همگام\u200Cسازی نشده",
                "به سرور متصل است ولی هنوز اطلاعات کلینیک دریافت نشده",
                lastSyncText, false);
        }
        // Pending uploads take priority over unapplied items, whose counts are still appended as
        // notes.
        if (pending > 0)
        {
            return new SyncHealthView(SyncHealthLevel.Pending, "در صف", "آنلاین",
                "تغییراتی در انتظار همگام\u200Cسازی هستند" + Notes(conflicts, rejected, failed, heldOnServer),
                lastSyncText, stale);
        }
        if (notApplied > 0)
        {
            // True only when every unapplied item is held on the server; held=2 with no conflicts,
            // failures or rejections gives notApplied=2, so onlyHeld holds.
            bool onlyHeld = heldOnServer > 0 && notApplied == heldOnServer;
            string reason = onlyHeld
                ? "این موارد روی سرور نگه داشته شده و در صفحه «تغییرات نگه\u200Cداشته» قابل اصلاح یا کنارگذاشتن است؛ اپ درمانگر مقدار قبلی را نشان می\u200Cدهد."
                : "این موارد روی همین رایانه ثبت شده ولی سرور نپذیرفته است؛ اپ درمانگر و مدیر مقدار قبلی را نشان می\u200Cدهند.";
            return new SyncHealthView(SyncHealthLevel.Attention,
                Fa(notApplied) + " مورد به اپ نرسیده",
                onlyHeld ? "منتظر تأیید مدیر در اپ" : Fa(notApplied) + " تغییر ثبت نشد — کلیک کنید",
                reason + Notes(conflicts, rejected, failed, heldOnServer) + " — برای دیدن و تصمیم کلیک کنید",
                lastSyncText, false);
        }
        return new SyncHealthView(SyncHealthLevel.Synced, "همگام", "آنلاین", "همگام\u200Cسازی شده", lastSyncText, false);
    }

    public static string FormatLastSync(DateTime? lastSync, DateTime now)
    {
        if (!lastSync.HasValue)
        {
            return "--";
        }
        DateTime at = lastSync.Value;
        // Counts calendar days, not elapsed hours: lastSync 23:50 yesterday with now 00:10 gives
        // 1, so the label says "دیروز". A lastSync later than now gives zero or less and is shown
        // as today.
        int daysAgo = (now.Date - at.Date).Days;
        string time = Fa(at.ToString("HH:mm"));
        if (daysAgo <= 0)
        {
            return "امروز " + time;
        }
        if (daysAgo == 1)
        {
            return "دیروز " + time;
        }
        // From two days on, the time of day is dropped and only the day count is shown.
        return Fa(daysAgo) + " روز پیش";
    }

    public static string? DescribeBlockingBanner(bool blockedByUpdate, int pending, bool isOnline, DateTime? lastSync,
        DateTime now)
    {
        if (blockedByUpdate)
        {
            return "اطلاعات این رایانه به سرور و اپ درمانگرها نمی\u200Cرسد: سرور این نسخه از برنامه را نمی\u200Cپذیرد. برنامه را به\u200Cروزرسانی کنید؛ تغییرات روی همین رایانه محفوظ\u200Cاند.";
        }
        // Uses its own two-hour limit, separate from StaleAfter, and only fires while online with
        // pending changes.
        if (isOnline && pending > 0
            && (!lastSync.HasValue || now - lastSync.Value > TimeSpan.FromHours(2)))
        {
            return Fa(pending) + " تغییر بیش از دو ساعت است به سرور نرسیده و درمانگرها آن را در اپ نمی\u200Cبینند. برای جزئیات روی وضعیت همگام\u200Cسازی پایین پنجره کلیک کنید.";
        }
        return null;
    }

    private static string Notes(int conflicts, int rejected, int failed, int heldOnServer = 0)
    {
        var notes = new List<string>();
        if (heldOnServer > 0)
        {
            notes.Add(Fa(heldOnServer) + " مورد منتظر بررسی مدیر در «تغییرات نگه\u200Cداشته روی سرور»");
        }
        if (conflicts > 0)
        {
            notes.Add(Fa(conflicts) + " مورد نیازمند تصمیم شما");
        }
        if (rejected > 0)
        {
            notes.Add(Fa(rejected) + " مورد به\u200Cدلیل نداشتن دسترسی رد شد و ثبت نمی\u200Cشود");
        }
        if (failed > 0)
        {
            notes.Add(Fa(failed) + " مورد پس از چند تلاش ارسال نشد");
        }
        // The leading separator lets callers append the result directly to a message; the result
        // is empty when every count is zero or less.
        return notes.Count != 0 ? " · " + string.Join(" · ", notes) : "";
    }

    private static string Fa(int n) => Fa(n.ToString());

    /// <summary>Replaces ASCII digits with Persian digits.</summary>
    private static string Fa(string s)
    {
        char[] chars = s.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            if (chars[i] >= '0' && chars[i] <= '9')
            {
                // Shifts '0'–'9' onto U+06F0–U+06F9 and leaves other characters as they are, so
                // "12:05" becomes "۱۲:۰۵".
                chars[i] = (char)('\u06F0' + (chars[i] - '0'));
            }
        }
        return new string(chars);
    }
}
