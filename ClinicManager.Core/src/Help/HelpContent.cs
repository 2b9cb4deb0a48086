/*
 * Builds the help article for each page, shaped by the viewer's role. For normalizes the role once
 * and picks the page's builder through a switch. Each builder collects HelpBlock values (steps,
 * features, tips, warnings, questions) into a list and wraps them with a title and intro through
 * Build. Role checks go through RoleAccess, mostly via the small wrappers below, so an article
 * depends only on the page key and the normalized role. Finance questions are not written here:
 * FinanceFaqFor takes them from FinanceFaq's embedded JSON and filters them by role. Every block
 * string except the icon is returned by HelpArticle.AllText, so it is also what help search
 * matches.
 */
using ClinicManager.Core.Models;

namespace ClinicManager.Core.Help
{
/// <summary>
/// راهنمای هر صفحه، متناسب با نقش کاربر.
/// </summary>
public static class HelpContent
{
    /// <summary>
    /// Returns a new article on each call: every builder creates its own list and blocks, and
    /// FinanceFaq.Article does the same, so a caller may keep or change the result without
    /// affecting later calls. The role arrives as a plain string and is only normalized, never
    /// validated, before the switch.
    /// </summary>
    public static HelpArticle For(HelpPageKey page, string role)
    {
        // Normalizing first means every IsManager, IsTherapist, IsTech and IsCustom test, and
        // every finance question filter below, compares the value RoleAccess.NormalizeRole returns
        // rather than the raw input. FinanceFaq.Article also gets this normalized value, although
        // it accepts a nullable role and normalizes again before its own custom-role check.
        var usage = RoleAccess.NormalizeRole(role);

        // Every HelpPageKey needs its own arm here. A key without one, HelpPageKey.Fallback included,
        // gets the general Fallback article instead of an error, and AllPages would still list it.
        // FinanceFaq is the only page whose article is built outside this class.
        return page switch
        {
            HelpPageKey.Dashboard => Dashboard(usage),
            HelpPageKey.Clients => Clients(usage),
            HelpPageKey.ClinicalFiles => ClinicalFiles(usage),
            HelpPageKey.Sessions => Sessions(usage),
            HelpPageKey.Calendar => Calendar(usage),
            HelpPageKey.Packages => Packages(usage),
            HelpPageKey.Debtors => Debtors(usage),
            HelpPageKey.Financial => Financial(usage),
            HelpPageKey.Therapists => Therapists(usage),
            HelpPageKey.Personnel => Personnel(usage),
            HelpPageKey.Surveys => Surveys(usage),
            HelpPageKey.PsychTests => PsychTests(usage),
            HelpPageKey.Workshops => Workshops(usage),
            HelpPageKey.Services => Services(usage),
            HelpPageKey.Campaigns => Campaigns(usage),
            HelpPageKey.Letters => Letters(usage),
            HelpPageKey.HeldChanges => HeldChanges(usage),
            HelpPageKey.MyAccount => MyAccount(usage),
            HelpPageKey.Settings => Settings(usage),
            HelpPageKey.FinanceFaq => FinanceFaq.Article(usage),
            _ => Fallback(usage)
        };
    }

    /// <summary>
    /// Icon values passed as the first argument of HelpBlock.Feature. They are stored only in the
    /// block's Icon field, and HelpBlock.AllText skips that field, so changing an icon never
    /// changes search results.
    /// </summary>
    private const string IconInfo = "\uE946";
    private const string IconSessions = "\uE8A5";
    private const string IconCalendar = "\uE787";
    private const string IconPayments = "\uE8C7";
    private const string IconFinancial = "\uE1D6";
    /// <summary>
    /// IconTherapists is used by the Therapists article only.
    /// </summary>
    private const string IconTherapists = "\uE779";
    private const string IconPersonnel = "\uE7EE";
    private const string IconWorkshop = "\uE902";
    private const string IconLetters = "\uE715";
    private const string IconSettings = "\uE713";
    private const string IconSearch = "\uE721";
    /// <summary>
    /// IconPrint is used only in the non-therapist, non-technical branch of ClinicalFiles.
    /// </summary>
    private const string IconPrint = "\uE749";
    private const string IconLock = "\uE72E";
    /// <summary>
    /// IconSync marks the sync-related features in Fallback, Settings (twice) and HeldChanges.
    /// </summary>
    private const string IconSync = "\uE72C";
    private const string IconPerson = "\uE77B";
    private const string IconReports = "\uE9D9";

    private const string UnpaidPaymentHelp = "اعتبار پکیج و پیش پرداختی که به نوبت اختصاص پیدا کند، پرداخت محسوب می شود. با ثبت حتی بخشی از مبلغ، نشان «بدون واریزی» برداشته می شود. نوبت رایگان یا با تخفیف کامل بدون این نشان نمایش داده می شود.";

    /// <summary>
    /// Thin wrappers that pass the normalized role straight to RoleAccess. Builders chain these
    /// tests with else-if, so if two of them are true for one role, the branch listed first wins.
    /// That order differs between builders: Dashboard and Financial test manager first, while
    /// Clients and ClinicalFiles test therapist first.
    /// </summary>
    private static bool IsManager(string role) => RoleAccess.IsManagerRole(role);
    private static bool IsTherapist(string role) => RoleAccess.IsTherapistRole(role);
    private static bool IsTech(string role) => RoleAccess.IsTechnicalManagerRole(role);

    /// <summary>
    /// Tested separately from the manager, therapist and technical chains. A custom role that also
    /// passes one of those tests gets that branch's content and then the custom-access note.
    /// </summary>
    private static bool IsCustom(string role) => RoleAccess.IsCustomRole(role);

    // ------------------------------------------------------------------
    // راهنمای هر صفحه
    // ------------------------------------------------------------------

    private static HelpArticle Packages(string role) => Build(
        title: "پکیج جلسات",
        intro: "چند جلسه را با تخفیف هر جلسه و دریافت کامل مبلغ رزرو کنید.",
        blocks:
        [
            HelpBlock.Steps(
                "از منوی پکیج جلسات یا کنار نام مراجع، فروش پکیج را بزنید.",
                "قالب را انتخاب کنید. روز، ساعت، درمانگر و اتاق هر جلسه را مشخص کنید؛ برای جلسه\u200cهای هفتگی از مثل جلسه ۱ استفاده کنید.",
                "محاسبه و بررسی ساعت\u200cها را بزنید. ردیف دارای تداخل را اصلاح کنید.",
                "کل مبلغ را دریافت کنید و دریافت کامل مبلغ را تأیید کنید؛ سپس ثبت پکیج را بزنید."),
            HelpBlock.Feature(IconCalendar, "حضور مشاور",
                "درمانگر هر ردیف با ساعت حضور همان تاریخ نمایش داده می شود؛ حاضران بالاتر هستند. انتخاب ساعت خارج از برنامه هشدار دارد و بررسی تداخل و مبلغ پکیج مانند قبل انجام می شود."),
            HelpBlock.Feature(IconSessions, "مدیریت هر جلسه",
                "هر جلسه در تقویم و فهرست جلسات نشان پکیج و شماره خودش را دارد. تغییر ساعت، تکمیل، عدم حضور، خدمت اضافه و عودت از همان جلسه انجام می\u200cشود."),
            HelpBlock.Feature(IconPayments, "لغو پکیج",
                "در جزئیات پکیج، لغو پکیج فقط جلسه\u200cهای پیش\u200cرو را لغو می\u200cکند. برای هر جلسه عودت کامل، بدون عودت یا مبلغ دلخواه را انتخاب کنید. جلسه\u200cهای انجام\u200cشده حفظ می\u200cشوند."),
            HelpBlock.Tip("تخفیف روی هر جلسه جداگانه محاسبه می\u200cشود. دریافت نقدی در روز فروش ثبت می\u200cشود؛ سهم کارکرد درمانگر در روز همان نوبت است."),
            HelpBlock.Tip(RoleAccess.IsManagerRole(role)
                ? "در تب قالب\u200cها، قالب تازه بسازید، ویرایش یا حذف کنید. این تغییرها پکیج\u200cهای فروخته\u200cشده را تغییر نمی\u200cدهد."
                : "قالب\u200cها را مدیر تنظیم می\u200cکند. مسئول پذیرش می\u200cتواند پکیج بفروشد و جلسه\u200cها را مدیریت کند."),
            HelpBlock.Tip("فروش و لغو پکیج برای مدیر و مسئول پذیرش است. برای هماهنگی دسترسی با مدیر کلینیک صحبت کنید؛ درمانگر نشان پکیج را در جلسه\u200cهای خودش می\u200cبیند."),
            OfflineNote(),
        ]);

    /// <summary>
    /// Wraps the title, intro and blocks into a HelpArticle; the params array itself becomes the
    /// article's Blocks list. Callers pass a fresh array, built by a collection expression or
    /// ToArray, so later changes to their working list cannot reach an article that has already
    /// been returned.
    /// </summary>
    private static HelpArticle Build(string title, string intro, params HelpBlock[] blocks)
        => new(title, intro, blocks);

    /// <summary>
    /// Most builders add this tip last for custom roles, so the explanation of hidden sections is
    /// the final block read. FinanceFaq.Article does not call this method; it appends its own
    /// custom-role tip with its own text.
    /// </summary>
    private static HelpBlock CustomAccessNote()
        => HelpBlock.Tip("سطح دسترسی شما را مدیر کلینیک تعیین کرده است. اگر بخشی را روی صفحه نمی بینید، خراب نیست: برای شما فعال نشده. با مدیر کلینیک صحبت کنید.");

    /// <summary>
    /// Shared tip about offline work and sync decisions. Packages, Clients, ClinicalFiles,
    /// Sessions, Calendar, Debtors and Financial add it after their own blocks and finance
    /// questions, but before the custom-role note.
    /// </summary>
    private static HelpBlock OfflineNote()
        => HelpBlock.Tip("اگر اینترنت قطع باشد نگران نباشید: کار شما روی همین کامپیوتر ذخیره می شود و به محض وصل شدن، خودکار با سرور و اپلیکیشن موبایل هماهنگ می شود. چراغ بالای صفحه وضعیت را نشان می دهد. اگر چراغ می گوید مواردی نیازمند تصمیم شماست، آن را باز کنید: تغییری که از قبل ثبت شده ولی هرگز نرفته بود، خودکار دوباره در صف می رود؛ تغییری که قبلا رد شده بود، همراه تفاوت نسخه این کامپیوتر و سرور نشان داده می شود و فقط با تایید شما فرستاده می شود؛ موردی که روی سرور حذف شده، با «دور بینداز» بسته می شود.");

    /// <summary>
    /// Returns finance question blocks for the given screen keys, in the order the keys are passed.
    /// The keys are literals matching FinanceFaq.Screens; a key missing from the JSON hints yields
    /// nothing rather than an error, because FinanceFaq.Hint falls back to an empty hint. Callers
    /// splice the result in with AddRange, so an empty result leaves the surrounding blocks in
    /// place.
    /// </summary>
    private static IEnumerable<HelpBlock> FinanceFaqFor(string role, params string[] screens)
    {
        // Section-level gate first: a role without financial-section access gets no finance
        // questions at all, even ones ShowsTo would allow, and the empty collection makes the
        // caller's AddRange add nothing.
        if (!RoleAccess.CanAccessFinancialSection(role))
        {
            return [];
        }

        // Per-item gate second: ShowsTo hides "write-off" unless RoleAccess.CanForgiveDebt passes
        // and "settlement" unless the role is a manager; every other id passes. BlocksFor records
        // each id in its seen set before it applies this filter. A question hidden on its first
        // screen is therefore also skipped on later screens, which gives the same result, because
        // the same filter would hide it there too.
        return FinanceFaq.BlocksFor(item => FinanceFaq.ShowsTo(item, role), screens);
    }

    /// <summary>
    /// Article for any key without its own arm in For. It depends on the role only through
    /// IsManager, which adds the assistant feature. Unlike most builders, it adds neither the
    /// offline tip nor the custom-access note.
    /// </summary>
    private static HelpArticle Fallback(string role)
    {
        // Blocks every role sees: search, offline work, feedback, and a tip that each role sees
        // only its own sections.
        var b = new List<HelpBlock>
        {
            HelpBlock.Feature(IconSearch, "پیدا کردن سریع",
                "هر فهرست بالای خودش یک کادر جستجو دارد. در بخش مراجعین می توانید با نام، نام خانوادگی، تلفن، کد ملی یا شماره پرونده جستجو کنید."),
            HelpBlock.Feature(IconSync, "کار بدون اینترنت",
                "فرپاد اول روی کامپیوتر خودتان می نویسد و بعد با سرور هماهنگ می کند. پس قطعی اینترنت کار شما را متوقف نمی کند."),
            HelpBlock.Feature(IconInfo, "بازخورد شما",
                "آیکن گفتگو در بالای صفحه برای گفتن نظر، انتقاد یا گزارش یک مشکل است. متن شما همراه با اطلاعات فنی همان لحظه به تیم فرپاد می رسد."),
            HelpBlock.Tip("اگر چیزی گم شده به نظر می رسد، اول نقش کاربری خودتان را در نظر بگیرید: هر نقش فقط بخش های مربوط به کار خودش را می بیند."),
        };

        // Manager-only assistant feature, appended after the shared blocks so it is the last
        // block.
        if (IsManager(role))
        {
            b.Add(HelpBlock.Feature(IconInfo, "دستیار کلینیک",
                "مدیر کلینیک و مدیر داخلی می توانند با آیکن دستیار کلینیک بالای صفحه، پنجره جداگانه دستیار را باز کنند و همزمان با بخش های دیگر برنامه کار کنند. دستیار مشکل همگام سازی، نوبت و محاسبه مالی را بررسی می کند و هر تغییر را فقط پس از زدن دکمه موافقم شما انجام می دهد. پس از وصل شدن اینترنت، گفتگوی باز ادامه پیدا می کند و دستیار نتیجه تصمیم های ارسال شده را بررسی می کند. اگر دستیار روی سرور غیرفعال باشد، پیام جداگانه ای می بینید."));
        }

        // The list is copied into the params array by the spread. The title and intro are the same
        // for every role.
        return Build("راهنمای فرپاد", "هر صفحه در فرپاد راهنمای خودش را دارد. هر جا سوالی داشتید، همین آیکن علامت سوال بالای صفحه را بزنید.", [.. b]);
    }

    // ----- داشبورد -----

    private static HelpArticle Dashboard(string role)
    {
        // Blocks every role sees: the summary cards, and today's list with the unpaid-badge
        // explanation. Role-specific blocks are added after them.
        var b = new List<HelpBlock>
        {
            HelpBlock.Feature(IconInfo, "کارت های بالای صفحه",
                "خلاصه امروز کلینیک: تعداد نوبت ها، جلسه های ثبت شده و وضعیت مالی روز. روی هر کارت که بزنید، مستقیم به فهرست کامل همان موضوع می روید."),
            HelpBlock.Feature(IconCalendar, "مراجعین امروز و نشان بدون واریزی",
                "فهرست کسانی که امروز نوبت دارند، به ترتیب ساعت. نوبت های زنده ای که مبلغ قابل پرداخت دارند اما هنوز هیچ وجه، بیعانه یا اعتبار پکیجی برایشان ثبت نشده، با رنگ بنفش و نشان «بدون واریزی» مشخص می شوند. اعتبار پکیج و پیش پرداختی که به نوبت اختصاص پیدا کند، پرداخت محسوب می شود. با ثبت حتی بخشی از مبلغ، نشان «بدون واریزی» برداشته می شود. نوبت رایگان یا با تخفیف کامل بدون این نشان نمایش داده می شود."),
        };

        // Managers get the card walkthrough, the assistant feature, the question on why dashboard
        // income differs from the ledger, and three assistant tips. Manager is tested before
        // technical manager, so a role passing both tests gets only this content.
        if (IsManager(role))
        {
            b.Add(HelpBlock.Steps(
                "روی کارت درآمد بزنید تا جزئیات دریافت های امروز را ببینید.",
                "روی کارت بدهکاران بزنید تا فهرست کسانی که تسویه نکرده اند باز شود.",
                "برای گزارش دوره ای، از منوی کنار صفحه بخش مالی را باز کنید."));
            // The assistant feature text here differs from the one in Fallback and Settings; each
            // article carries its own wording.
            b.Add(HelpBlock.Feature(IconInfo, "دستیار کلینیک",
                "برای پرسش درباره همگام سازی، نوبت ها و گزارش مالی، آیکن دستیار کلینیک را در نوار بالای صفحه بزنید. پنجره دستیار بدون بستن صفحه اصلی باز می ماند و با «قدیمی\u200cتر» می توانید گفتگوها و گزارش های قبلی را پیدا کنید. کنار فایل روی «دریافت» بزنید و محل ذخیره را انتخاب کنید. پیوست ها و گزارش ها مدت محدودی نگهداری می شوند."));
            // HelpBlock.Faq puts the question in Title and the answer in Text, and leaves Example
            // empty because no third argument is passed.
            b.Add(HelpBlock.Faq("عدد درآمد امروز با دفتر مالی یکی نیست، اشکال دارد؟",
                "نه. داشبورد فقط امروز را می شمارد و لحظه ای است. دفتر مالی بازه انتخابی شما را می شمارد. اگر عودت داشته باشید، داشبورد پول مانده رسیدهای امروز را می شمارد؛ بخش مالی کل دریافتی را نشان می دهد و عودت را جدا می آورد. حتی با بازه یکسان، این دو عدد می توانند فرق کنند."));
            b.Add(HelpBlock.Tip("در «دستیار کلینیک» سوال را با زبان خودتان بنویسید، مثلا «مشکل سینک داریم» یا «جلسه ماه قبل قفله» یا درباره سهم و مالی یک بازه شمسی مثل «سهم کلینیک از ۱ تا ۱۵ آبان» بپرسید. گزارش تحلیلی ماه شمسی گذشته را در گفتگوها باز کنید. کارت تصویری برای مرور سریع است. PDF روند درآمد و بدهی، ظرفیت، بازگشت مراجعان، سهم و اصلاحیه تسویه و پیشنهادهای اولویت دار را نشان می دهد. نمودارها نام ماه های شمسی را دارند و واحد مبلغ کنار محور عمودی نوشته شده است. هشدار همگام سازی را پیش از تصمیم مالی بررسی کنید. اگر ارتباط قطع شد، دوباره تلاش کنید. پیوست ها پس از مدت محدودی حذف می شوند."));
            b.Add(HelpBlock.Tip("برای اصلاح جلسه، نوبت، تخفیف یا رسید از دستیار کمک بگیرید. مقدار پیشین و پیشنهادی و مبلغ و ماه های «اصلاحیه» تسویه را در کارت بررسی کنید و سپس «موافقم» را بزنید. اگر اطلاعات مرتبط تغییر نکرده و زمان قبلی نوبت آزاد باشد، تا ۲۴ ساعت می توانید اصلاح را بازگردانید. مثلا روی صفحه جلسه بنویسید «تخفیف همین جلسه رو بیست درصد کن». اگر دستیار مقدار را پرسید، در همان گفتگو درصد یا مبلغ را بنویسید. بازگردانی نوبت آینده طبق تنظیمات کلینیک پیامک به روز می فرستد. برای مورد نگه داشته، دستیار مراحل همگام سازی ویندوز را نشان می دهد."));
            b.Add(HelpBlock.Tip("برای ادامه همان مسئله، بنویسید «هنوز درست نشده». پس از سه بررسی بی نتیجه درباره همان مسئله، تیکت در همان گفتگو دیده می شود. متن کامل پیام و پیوست در ایران نگهداری می شود."));
        }
        else if (IsTech(role))
        {
            // Technical managers get a single read-only notice instead of the manager walkthrough.
            b.Add(HelpBlock.Paragraph("شما به عنوان مسئول فنی، نمای نظارتی کلینیک را می بینید: حجم کار درمانگرها و روند جلسه ها. ثبت و ویرایش مالی برای نقش شما بسته است و این عمدی است، نه خرابی."));
        }
        else
        {
            // Any role that fails both the manager and technical tests shares this one generic
            // paragraph.
            b.Add(HelpBlock.Paragraph("این صفحه خلاصه کار امروز شما است. برای دیدن جزئیات، از منوی کنار صفحه بخش مربوطه را باز کنید."));
        }

        // Added after all role content, so for custom roles the note ends the article.
        if (IsCustom(role))
        {
            b.Add(CustomAccessNote());
        }

        // Named arguments; the list is spread into the params array, so the article does not share
        // the list instance.
        return Build(
            title: "داشبورد",
            intro: "این نخستین نگاه شما به وضعیت امروز کلینیک است. هیچ چیزی اینجا ثبت نمی شود؛ فقط خلاصه ای است که با یک کلیک شما را به جای درست می برد.",
            blocks: [.. b]);
    }

    /// <summary>
    /// Therapist is tested first here, so a role passing both IsTherapist and IsManager gets the
    /// therapist view, not the manager's clinical-file and deletion content.
    /// </summary>
    private static HelpArticle Clients(string role)
    {
        var blocks = new List<HelpBlock>();

        // Therapist branch: the own-clients explanation, steps for opening a file, a warning that
        // identity edits belong to reception, and the hidden phone number question.
        if (IsTherapist(role))
        {
            blocks.Add(HelpBlock.Paragraph("این فهرست فقط مراجعین خود شما است: کسانی که درمانگر اصلی شان هستید، یا با شما نوبت یا جلسه داشته اند. مراجعین همکاران دیگر را نمی بینید و این عمدی است."));
            blocks.Add(HelpBlock.Steps(
                "نام یا شماره پرونده را در کادر جستجو بنویسید.",
                "روی سطر مراجع بزنید تا پرونده بالینی او باز شود.",
                "در پرونده، ارزیابی و تشخیص و یادداشت جلسه ها را می بینید و می توانید ثبت کنید."));
            blocks.Add(HelpBlock.Warning("ثبت مراجع تازه و ویرایش اطلاعات هویتی، کار پذیرش است. اگر اطلاعات مراجعی اشتباه است، به مسئول پذیرش یا مدیر کلینیک بگویید تا اصلاح کند."));
            blocks.Add(HelpBlock.Faq("چرا شماره تماس مراجع را نمی بینم؟",
                "شماره تماس بخشی از پرونده درمانی نیست و برای نقش درمانگر نمایش داده نمی شود. هماهنگی تماس با پذیرش است."));
        }
        else if (IsTech(role))
        {
            // Technical branch: read access to every file, print steps, and a warning that writing
            // is closed. These blocks are never combined with the reception blocks.
            blocks.Add(HelpBlock.Paragraph("به عنوان مسئول فنی، همه مراجعین کلینیک را می بینید و پرونده بالینی هر کدام را می توانید بخوانید. این نقش، نقش نظارت بالینی است: خواندن باز است و نوشتن بسته."));
            blocks.Add(HelpBlock.Steps(
                "با کادر جستجو مراجع را پیدا کنید.",
                "روی سطر مراجع بزنید تا پرونده باز شود.",
                "برای خروجی چاپی پرونده، از دکمه چاپ داخل پرونده استفاده کنید."));
            blocks.Add(HelpBlock.Warning("ثبت مراجع تازه، ویرایش و حذف برای نقش شما بسته است. اگر دکمه ای غیرفعال دیدید، خرابی نیست."));
        }
        else
        {
            // Branch for any role that is neither therapist nor technical. The registration steps
            // and search feature are shared here, and a nested manager test below picks the rest.
            blocks.Add(HelpBlock.Steps(
                "برای ثبت مراجع تازه، دکمه مراجع جدید را بزنید.",
                "نام و نام خانوادگی را وارد کنید. شماره پرونده خودکار ساخته می شود.",
                "شماره موبایل را درست وارد کنید: پیامک یادآوری نوبت و لینک فرم پذیرش با همین شماره می رود.",
                "ذخیره کنید. مراجع بلافاصله در تقویم و فهرست جلسه ها قابل انتخاب است."));
            blocks.Add(HelpBlock.Feature(IconSearch, "پیدا کردن سریع",
                "کادر جستجوی بالای فهرست با نام، نام خانوادگی، تلفن، کد ملی و شماره پرونده کار می کند. لازم نیست کامل بنویسید."));

            // Inside this branch, managers get the clinical-file feature and the deletion
            // question. Every other role gets the confidentiality warning and a phone number
            // question worded for reception.
            if (IsManager(role))
            {
                blocks.Add(HelpBlock.Feature(IconSessions, "پرونده بالینی",
                    "با کلیک روی سطر مراجع، پرونده کامل باز می شود: ارزیابی، تشخیص، سابقه جلسه ها و پرونده استاندارد قابل چاپ."));
                blocks.Add(HelpBlock.Faq("مراجعی را حذف کردم، سابقه مالی اش چه می شود؟",
                    "سابقه مالی و جلسه های ثبت شده در گزارش ها می مانند. حذف مراجع فقط او را از فهرست فعال برمی دارد. برای همین حذف فقط در اختیار مدیر کلینیک است."));
            }
            else
            {
                blocks.Add(HelpBlock.Warning("با کلیک روی سطر مراجع، پرونده بالینی او باز نمی شود. این عمدی است: یادداشت درمانی محرمانه است و فقط درمانگر همان مراجع، مدیر کلینیک و مسئول فنی آن را می بینند. شما همه چیزی را که برای پذیرش و نوبت دهی لازم است می بینید."));
                blocks.Add(HelpBlock.Faq("چرا شماره تماس مراجع نمایش داده نمی شود؟",
                    "نمایش شماره تماس در فهرست، برای نقش پذیرش بسته است. برای فرستادن پیامک یادآوری یا فرم پذیرش لازم نیست شماره را ببینید: خود برنامه آن را می فرستد."));
            }
        }

        // Added after the whole role chain, so therapists and technical managers also see the
        // unpaid-badge explanation, followed by the offline tip.
        blocks.Add(HelpBlock.Feature(IconCalendar, "نشان بدون واریزی در سابقه مراجع",
            "در سابقه نوبت ها و جلسه ها، نشان بنفش «بدون واریزی» موارد هزینه دار بدون پرداخت را مشخص می کند. اعتبار پکیج و پیش پرداختی که به نوبت اختصاص پیدا کند، پرداخت محسوب می شود. با ثبت حتی بخشی از مبلغ، نشان «بدون واریزی» برداشته می شود. نوبت رایگان یا با تخفیف کامل بدون این نشان نمایش داده می شود."));
        blocks.Add(OfflineNote());

        // Custom-role note after the offline tip, ending the article.
        if (IsCustom(role))
        {
            blocks.Add(CustomAccessNote());
        }

        // The intro comes from a second IsTherapist test, which matches the first branch above, so
        // the intro and body always describe the same view.
        return Build(
            title: "مراجعین",
            intro: IsTherapist(role) ? "فهرست مراجعین خودتان و در دسترس ترین راه رسیدن به پرونده آن ها." : "همه مراجعین کلینیک اینجا هستند. ثبت مراجع تازه هم از همین صفحه انجام می شود.",
            blocks.ToArray());
    }

    /// <summary>
    /// Three-way chain: therapist first, then technical, then everyone else. The confidentiality
    /// warning and offline tip after the chain apply to all roles.
    /// </summary>
    private static HelpArticle ClinicalFiles(string role)
    {
        var blocks = new List<HelpBlock>();

        // Therapist branch: writing steps for own clients, and a warning that printing is closed
        // for this role.
        if (IsTherapist(role))
        {
            blocks.Add(HelpBlock.Paragraph("اینجا پرونده بالینی مراجعین خودتان است. هر پرونده سه بخش دارد: اطلاعات پایه، ارزیابی و تشخیص، و سیر جلسه ها."));
            blocks.Add(HelpBlock.Steps(
                "مراجع را از فهرست انتخاب کنید.",
                "بخش ارزیابی و تشخیص را تکمیل کنید. هر بار ذخیره، تاریخ خودش را نگه می دارد.",
                "برای هر جلسه، یادداشت درمانی را در همان جلسه ثبت کنید تا سیر درمان پیوسته بماند."));
            blocks.Add(HelpBlock.Warning("خروجی چاپی پرونده برای نقش درمانگر بسته است. اگر برای ارجاع به نسخه چاپی نیاز دارید، از مدیر کلینیک بخواهید."));
        }
        else if (IsTech(role))
        {
            // Technical branch: supervision reading, session history review, and printing, with a
            // warning that editing notes is closed.
            blocks.Add(HelpBlock.Paragraph("به عنوان مسئول فنی و سوپروایزر بالینی، همه پرونده ها را می خوانید. هدف این دسترسی، نظارت بر کیفیت مستندسازی درمان است."));
            blocks.Add(HelpBlock.Steps(
                "مراجع را انتخاب کنید و پرونده را بخوانید.",
                "برای مرور سیر درمان، بخش سابقه جلسه ها را باز کنید.",
                "در صورت نیاز، پرونده استاندارد را چاپ بگیرید."));
            blocks.Add(HelpBlock.Warning("ویرایش یادداشت درمانی برای نقش شما بسته است. یادداشت جلسه را فقط درمانگر همان جلسه و مدیر کلینیک می نویسند."));
        }
        else
        {
            // Remaining roles get the full file description, tab steps, and the print feature.
            blocks.Add(HelpBlock.Paragraph("پرونده بالینی کامل هر مراجع اینجا جمع شده است: اطلاعات پایه، ارزیابی و تشخیص، سابقه جلسه ها و پرونده قابل چاپ."));
            blocks.Add(HelpBlock.Steps(
                "مراجع را از فهرست انتخاب کنید.",
                "بخش مورد نظر را از تب های بالای پرونده باز کنید.",
                "برای گرفتن نسخه رسمی، دکمه چاپ پرونده استاندارد را بزنید."));
            blocks.Add(HelpBlock.Feature(IconPrint, "چاپ پرونده", "خروجی چاپی همیشه با پس زمینه روشن و آماده چاپ ساخته می شود، چه تم برنامه شما روشن باشد چه تاریک."));
        }

        // Added for every role, before the offline tip and the custom note.
        blocks.Add(HelpBlock.Warning("محتوای این بخش محرمانه است. پیش از ترک میز، برنامه را قفل کنید یا از حساب خود خارج شوید."));
        blocks.Add(OfflineNote());

        if (IsCustom(role))
        {
            blocks.Add(CustomAccessNote());
        }

        // Same title and intro for every role; only the body depends on role.
        return Build(
            title: "پرونده ها",
            intro: "پرونده بالینی، جایی است که سیر درمان هر مراجع نوشته و نگه داشته می شود.",
            blocks.ToArray());
    }

    /// <summary>
    /// Sessions article: shared blocks, a therapist-or-other split, a shared question, then the
    /// sessions finance questions, the offline tip and the custom note, in that order.
    /// </summary>
    private static HelpArticle Sessions(string role)
    {
        // Base blocks for every role: creation steps, the booking-to-completion flow with the
        // unpaid badge, and how each stage affects money.
        var blocks = new List<HelpBlock>
        {
            HelpBlock.Steps(
                "دکمه جلسه جدید را بزنید.",
                "مراجع و درمانگر را انتخاب کنید. تاریخ و ساعت را بگذارید. نام مشاور را جستجو کنید؛ فهرست بر اساس اولین وقت خالی است و با زدن آن وقت، تاریخ و ساعت پر می شود.",
                "تعرفه خودکار می آید؛ اگر لازم بود عوض کنید.",
                "ذخیره کنید. جلسه در سابقه مراجع و در «مبلغ جلسات» می نشیند؛ تا پولش ثبت نشده، مراجع در بدهکاران دیده می شود."),
            HelpBlock.Feature(IconCalendar, "از رزرو تا تکمیل و نشان بدون واریزی",
                "رزرو نوبت به تنهایی رسید پرداخت یا درآمد نیست. نوبت یا جلسه زنده ای که مبلغ موثر بزرگ تر از صفر دارد و هنوز هیچ وجه، بیعانه، اعتبار پکیج یا بستانکاری پیش پرداختی برای آن ثبت نشده است، با رنگ بنفش و برچسب «بدون واریزی» دیده می شود. اعتبار پکیج و پیش پرداختی که به نوبت اختصاص پیدا کند، پرداخت محسوب می شود. با ثبت حتی بخشی از مبلغ، نشان «بدون واریزی» برداشته می شود. نوبت رایگان یا با تخفیف کامل بدون این نشان نمایش داده می شود. پس از برگزاری، جلسه را تکمیل کنید. اگر قرار برگزار نمی شود «لغو» و اگر مراجع نیامده «عدم حضور» را بزنید تا سابقه بماند. زمان یا اتاق نوبت را در همان جلسه یا تقویم عوض کنید؛ جابجایی، پولی ثبت یا برگشت نمی دهد."),
            HelpBlock.Feature(IconPayments, "اثر هر مرحله روی پول",
                "درآمد و سهم درمانگر فقط از پولی ساخته می شود که واقعا دریافت و ثبت شده است. جلسه ای که تکمیل شده ولی پولی برایش ثبت نشده، در بدهکاران می ماند و درآمد یا سهمی نمی سازد. لغو یا عدم حضور هم خودشان رسیدی را باطل نمی کنند و پولی به مراجع برنمی گردانند؛ اگر پولی پس دادید، بازپرداخت را جدا ثبت کنید. پولی که روی جلسه لغوشده بماند و تکلیفش روشن نشود (جریمه یا عودت)، در درآمد «مال این ماه» و سهم درمانگر شمرده نمی شود؛ پول جلسه عدم حضور درآمد می ماند."),
        };

        // Therapists get their own view. Every other role takes the else branch, which holds
        // separate manager and non-manager tests.
        if (IsTherapist(role))
        {
            blocks.Add(HelpBlock.Paragraph("این فهرست جلسه های خود شما است. جلسه های همکاران دیگر را نمی بینید."));
            blocks.Add(HelpBlock.Feature(IconSessions, "یادداشت درمانی",
                "روی جلسه بزنید و یادداشت درمانی را ثبت کنید. این متن بخشی از پرونده بالینی مراجع می شود."));
            blocks.Add(HelpBlock.Feature(IconInfo, "اعلان نوبت ها",
                "وقتی پذیرش یا مدیر برایتان نوبت تازه ثبت کند، یا زمان، اتاق، خدمت، درمانگر یا وضعیت نوبت (لغو، عدم حضور، تکمیل) عوض شود، در بخش اعلان های اپ و نسخه وب خبرش را می بینید. کاری که خودتان انجام می دهید برای خودتان اعلان نمی سازد. دریافت اعلان روی گوشی را خودتان در نسخه وب یا اپ، از تنظیمات و روی همان دستگاه روشن می کنید؛ ویندوز این گزینه را ندارد."));
            blocks.Add(HelpBlock.Warning("مبلغ و وضعیت پرداخت جلسه را نقش شما ویرایش نمی کند. اگر مبلغی اشتباه است، به پذیرش یا مدیر بگویید."));
        }
        else
        {
            // Shared by all non-therapist roles: the payment fields and the therapist notification
            // feature.
            blocks.Add(HelpBlock.Feature(IconPayments, "پول جلسه",
                "مبلغ جلسه، تخفیف و وضعیت پرداخت را در همین فرم ثبت می کنید. هر جلسه ثبت شده و تسویه نشده، خودش را در فهرست بدهکاران نشان می دهد."));
            blocks.Add(HelpBlock.Feature(IconInfo, "خبر به درمانگر",
                "ثبت نوبت تازه یا تغییر زمان، اتاق، خدمت، درمانگر و وضعیت آن، برای درمانگر همان نوبت اعلان می سازد. اگر آفلاین کار کنید، اعلان پس از رسیدن تغییر به سرور ساخته می شود. اعلان روی گوشی را خود درمانگر در نسخه وب یا اپ روشن می کند."));

            // Two separate tests on the same predicate rather than if/else. Exactly one of them
            // runs for any non-therapist role: non-managers get the warning about therapy notes,
            // and managers get the past-session editing feature and two questions.
            if (!IsManager(role))
            {
                blocks.Add(HelpBlock.Warning("یادداشت درمانی جلسه را نقش شما نمی نویسد و نمی خواند. این بخش برای درمانگر همان جلسه است."));
            }

            if (IsManager(role))
            {
                blocks.Add(HelpBlock.Feature(IconSessions, "ویرایش مدیریتی جلسه گذشته",
                    "مدیر کلینیک و مدیر داخلی می توانند در فهرست جلسات روی «ویرایش» جلسه ماه های قبل بزنند. تخفیف جلسه دارای نوبت را از جزئیات نوبت اصلاح کنید تا صورت حساب جلسه و نوبت هماهنگ بماند. جلسه مستقل، فرم زمان، درمانگر، اتاق، خدمت و تخفیف دارد. برای انتقال دریافت، در «اصلاح» یک جلسه از همان مراجع انتخاب کنید. در تب ویرایش نوبت، مدیر تعرفه نوبت عادی و تخفیف مبلغی یا درصدی را اصلاح می\u200cکند. تعرفه پایه بسته طبق فروش می\u200cماند. در اصلاح دریافت، جلسه مقصد را از جلسات همان مراجع انتخاب کنید. پیش\u200cدریافت ردیف بسته به جلسه همان نوبت وصل می\u200cشود. اصلاح آفلاین تا تأیید همگام\u200cسازی در انتظار سرور است. تفاوت سهم تسویه\u200cشده با عنوان «اصلاحیه» در گزارش مالی بازه و ماهانه می\u200cآید. اگر اتاق، درمانگر یا مراجع در ساعت جلسه مستقل تداخل دارد، اتاق یا ساعت دیگری انتخاب کنید. اگر تخفیف قبلی منتظر بررسی است، در پنل کلینیک به «تغییرات منتظر بررسی» بروید، دو مبلغ را ببینید و تخفیف صحیح جلسه یا نوبت را انتخاب کنید. ثبت، تأیید و عودت دریافت\u200cهای قدیمی هم اگر سهم تسویه\u200cشده را تغییر دهند، در نخستین ماه باز اصلاحیه دارند. در تصاویر یادداشت، افزودن یا حذف آفلاین روی این دستگاه محفوظ می\u200cماند و با حساب شما همگام می\u200cشود. اگر نسخه تصویر یا جلسه تغییر کرده است، تغییر منتظر را کنار بگذارید، فهرست را تازه کنید و دوباره اقدام کنید."));
                // Passing an empty example is the same as omitting it, since HelpBlock.Faq
                // defaults Example to an empty string.
                blocks.Add(HelpBlock.Faq("جلسه ای را اشتباه ثبت کردم، لغو کنم یا حذف؟",
                    "اگر جلسه برگزار نشده، لغو یا عدم حضور بزنید تا سابقه اش بماند. حذف را فقط برای رکوردی به کار ببرید که کلا اشتباه ثبت شده؛ حذف در اختیار مدیر کلینیک است.", ""));
                blocks.Add(HelpBlock.Faq("جلسه یا نوبتی را اشتباهی حذف کردم؛ برگردد؟",
                    "ویندوز بازیابی ندارد. مدیر در نسخه وب یا اپ، دکمه «حذف شده های اخیر» را در صفحه جلسات می زند و «بازیابی» را انتخاب می کند؛ نوبت پس از همگام سازی در ویندوز هم برمی گردد. اگر زمان آن با نوبت دیگری تداخل داشته باشد بازیابی نمی شود. پرداخت و استرداد باطل شده همراه آن برنمی گردند؛ پس از بازیابی، مالی مراجع را وارسی کنید.", ""));
            }
        }

        // Shared question shown to every role, placed before the finance questions so it comes
        // first.
        blocks.Add(HelpBlock.Faq("جلسه امروز را چرا نمی توانم تکمیل شده کنم؟",
            "جلسه ای که تاریخش نرسیده تکمیل نمی شود. اول باید آن روز برسد. این جلوی ثبت درآمدی را می گیرد که هنوز اتفاق نیفتاده."));

        // Only the "sessions" screen is asked for. Roles without financial-section access get
        // nothing here, and the rest of the article is unchanged.
        blocks.AddRange(FinanceFaqFor(role, "sessions"));

        // The offline tip follows the finance questions, so it still comes after every content
        // block.
        blocks.Add(OfflineNote());

        if (IsCustom(role))
        {
            blocks.Add(CustomAccessNote());
        }

        // The intro describes each session as both a clinical and a financial record, which is why
        // both kinds of content appear above.
        return Build(
            title: "جلسات",
            intro: "سابقه جلسه های درمانی. هر جلسه، هم رکورد بالینی است و هم رکورد مالی.",
            blocks.ToArray());
    }

    /// <summary>
    /// Calendar article: a shared explanation and booking steps, a therapist-or-other split, then
    /// shared attendance, warning and question blocks.
    /// </summary>
    private static HelpArticle Calendar(string role)
    {
        // Base blocks for every role: the grid layout with the unpaid badge, and the booking steps
        // including the overlap check.
        var blocks = new List<HelpBlock>
        {
            HelpBlock.Paragraph("ساعت ها در بالای صفحه و روزها در کنار آن چیده شده اند. هر خانه پر، یک نوبت است. رنگ هر نوبت وضعیتش را می گوید؛ نوبت های زنده ای که هزینه قابل پرداخت دارند اما هنوز هیچ واریزی، بیعانه یا اعتبار پکیجی ندارند، با رنگ بنفش و نشان «!» («بدون واریزی») نمایش داده می شوند. اعتبار پکیج و پیش پرداختی که به نوبت اختصاص پیدا کند، پرداخت محسوب می شود. با ثبت حتی بخشی از مبلغ، نشان «بدون واریزی» برداشته می شود. نوبت رایگان یا با تخفیف کامل بدون این نشان نمایش داده می شود."),
            HelpBlock.Steps(
                "روی خانه خالی روز و ساعت مورد نظر بزنید.",
                "تاریخ، مراجع، درمانگر و اتاق را انتخاب کنید. مشاوران حاضر در تاریخ انتخابی بالاتر هستند و ساعت حضورشان دیده می شود. با زدن اولین وقت خالی، تاریخ و ساعت پر می شود.",
                "مدت نوبت خودکار از تنظیمات درمانگر می آید؛ در صورت نیاز عوض کنید.",
                "ذخیره کنید. برنامه پیش از ثبت نهایی، همپوشانی مراجع، درمانگر و اتاق را هم روی همین رایانه و هم در صورت برخط بودن روی سرور می سنجد و با مشخصات دقیق نوبت متداخل هشدار می دهد."),
        };

        // Therapists get a single own-appointments paragraph. Every other role gets the SMS
        // reminder and therapist filter features instead.
        if (IsTherapist(role))
        {
            blocks.Add(HelpBlock.Paragraph("تقویم شما فقط نوبت های خودتان را نشان می دهد. برای هماهنگی نوبت تازه با پذیرش صحبت کنید."));
        }
        else
        {
            blocks.Add(HelpBlock.Feature(IconCalendar, "یادآوری پیامکی", "برای هر نوبت می توانید پیامک یادآوری بفرستید. متن و زمان ارسال در تنظیمات پیامک تعیین می شود."));
            blocks.Add(HelpBlock.Feature(IconSearch, "روز شلوغ", "با فیلتر درمانگر، تقویم را به یک نفر محدود کنید تا خانه ها روی هم نیفتند."));
        }

        // Shared by every role after the split: the attendance feature, the working-hours warning,
        // the no-show question and the offline tip.
        blocks.Add(HelpBlock.Feature(IconCalendar, "حضور مشاوران",
            "در نمای درمانگران، خانه های رنگی ساعت حضور را نشان می دهند و برنامه حضور این هفته قابل باز کردن است. مرخصی و استثنای ثبت شده برای مشاور از اطلاعات محلی در حضور لحاظ می شود. برنامه ثبت نشده یعنی هنوز ساعت حضور تعریف نشده است. انتخاب ساعت خارج از برنامه حضور هشدار می دهد؛ قوانین موجود ساعت کاری هنگام ثبت همچنان بررسی می شوند."));
        blocks.Add(HelpBlock.Warning("روزهای تعطیل و ساعت کاری کلینیک از تنظیمات می آیند. اگر نوبتی ثبت نمی شود، اول ساعت کاری و تعطیلات را بررسی کنید."));
        // Empty example argument, identical to the default.
        blocks.Add(HelpBlock.Faq("مراجع نیامد، چه بزنم؟", "روی نوبت بزنید و عدم حضور را ثبت کنید تا سابقه اش بماند. پولی که برای آن نوبت گرفته اید درآمد می ماند، مگر اینکه در همان پنجره بخشی یا همه را عودت بدهید. سیاست لغو کلینیک فقط راهنماست و خودش مبلغی کم یا زیاد نمی کند.", ""));
        blocks.Add(OfflineNote());

        if (IsCustom(role))
        {
            blocks.Add(CustomAccessNote());
        }

        return Build(
            title: "تقویم",
            intro: "نوبت دهی و زمان بندی کلینیک. هر چیزی که به ساعت و اتاق مربوط است، از همین جا.",
            blocks.ToArray());
    }

    /// <summary>
    /// Debtors article: shared explanation, payment steps and warning, then the forgiveness feature
    /// gated by role, the debtors finance questions, the offline tip and the custom note.
    /// </summary>
    private static HelpArticle Debtors(string role)
    {
        // Base blocks for every role, including the payment steps with the low-amount confirmation
        // and the warning on where payments must be recorded.
        var blocks = new List<HelpBlock>
        {
            HelpBlock.Paragraph("هر مراجعی که جلسه انجام شده یا آزمون تمام شده تسویه نشده دارد، اینجا با مبلغ باقی مانده اش می آید. این فهرست خودکار ساخته می شود و دستی نگه داشته نمی شود. پول یک مراجع بدهی مراجع دیگر را صاف نمی کند، حتی اگر شماره تلفنشان یکی باشد."),
            HelpBlock.Steps(
                "مراجع را از فهرست انتخاب کنید.",
                "دکمه ثبت پرداخت را بزنید.",
                "مبلغ و روش پرداخت را بگذارید. برای مبلغ دریافتی از ۱ تا ۹۹۹ تومان پس از تخفیف، برنامه پیش از ثبت تایید دوباره می گیرد و مبلغ را به حروف نشان می دهد. برای پرداخت کارتی روش «کارتخوان» را بزنید؛ مبلغ را روی خود کارتخوان وارد کنید و بعد از چاپ رسید موفق ذخیره کنید (شماره پیگیری اختیاری است).",
                "ذخیره کنید. بدهی همان لحظه کم می شود."),
            HelpBlock.Warning("پرداخت را روی جلسه یا نوبت درست همان مراجع ثبت کنید. پرداخت عمومی بی جلسه اعتبار مراجع می شود و به قدیمی ترین بدهی جلسه های او می خورد؛ پول پکیج یا جلسه خاص اعتبار آزاد نیست. دریافت آزمون را روی خود آزمون ثبت کنید. مراجعی که اعتبار دارد در پنجره پرداخت «بدهی ندارد» نشان داده می شود."),
        };

        // The fully qualified name refers to the same RoleAccess imported at the top. ShowsTo uses
        // this same predicate for the "write-off" finance question, so a role that fails it loses
        // both this feature and that question.
        if (ClinicManager.Core.Models.RoleAccess.CanForgiveDebt(role))
        {
            blocks.Add(HelpBlock.Feature(IconPayments, "بخشودگی بدهی",
                "اگر تصمیم گرفتید بدهی مراجعی را ببخشید، از همین صفحه کنار بدهی همان جلسه بخشودگی ثبت کنید؛ بدهی جلسه های دیگر و آزمون ها جدا می ماند. در گزارش مالی به عنوان بخشودگی دیده می شود، نه درآمد — پس درآمد کلینیک را جعلی بالا نمی برد."));
        }

        // Debtors finance questions come after the forgiveness feature. For roles without
        // financial-section access this adds nothing, and the offline tip directly follows the
        // payment warning or the forgiveness feature.
        blocks.AddRange(FinanceFaqFor(role, "debtors"));

        blocks.Add(OfflineNote());

        if (IsCustom(role))
        {
            blocks.Add(CustomAccessNote());
        }

        return Build(
            title: "بدهکاران",
            intro: "فهرست کسانی که تسویه نکرده اند و کوتاه ترین راه برای گرفتن و ثبت پرداخت.",
            blocks.ToArray());
    }

    /// <summary>
    /// Financial article: three shared features, a manager, technical or other branch, a shared
    /// toman tip, finance questions chosen by role, then the offline tip and the custom note.
    /// </summary>
    private static HelpArticle Financial(string role)
    {
        // Base blocks for every role: the overview, receipts and expenses features.
        var b = new List<HelpBlock>
        {
            HelpBlock.Feature(IconFinancial, "نمای کلی",
                "درآمد، هزینه و خالص یک بازه را در یک نگاه نشان می دهد. بازه را از بالای صفحه انتخاب کنید؛ همه اعداد با هم عوض می شوند. با «بازه دلخواه» دو تاریخ شمسی «از تاریخ» و «تا تاریخ» را بزنید؛ هم روز شروع و هم روز پایان داخل بازه اند، و دکمه های آماده فقط بازه های نام دار هستند (همان تاریخ ها را دستی بزنید همان عدد را می بینید). «درآمد (پول تو)» بر پایه روز گرفتن پول است؛ تخفیف از قبل از آن کم شده و پول کارگاه و بخشودگی در آن نیست. عودت، حقوق پرداخت شده و واریز به درمانگر در روز خودشان از خالص کم می شوند."),
            HelpBlock.Feature(IconPayments, "دریافت ها",
                "همه پرداخت های ثبت شده در آن بازه، با روش پرداخت و جلسه مربوطه. عودت ها هم در همین فهرست و در گزارش دیده می شوند."),
            HelpBlock.Feature(IconReports, "هزینه ها",
                "هزینه های کلینیک را اینجا ثبت کنید تا خالص واقعی به دست بیاید. برای هر هزینه می توانید رسید هم پیوست کنید."),
        };

        // Manager branch: monthly view, therapist payout, shares report, salary, the online-only
        // warning and the steps. Tested before the technical check, so a role passing both gets
        // this branch.
        if (IsManager(role))
        {
            b.Add(HelpBlock.Feature(IconReports, "مالی ماهانه",
                "تب «ماهانه»، ماه جاری شمسی را نشان می دهد و با ماه قبل و ماه بعد می توانید ماه را عوض کنید. ستون «مال این ماه» پولی است که به کار همان ماه تعلق دارد؛ ستون «پرداخت شده در این ماه» پولی است که در همان ماه واقعا دریافت یا پرداخت شده است. این دو عدد می توانند فرق داشته باشند. برای پکیج تازه، سهم درمانگر در روز همان نوبت و پول نقد در روز دریافت حساب می شود. برای آزمون روز تمام شدن، برای حقوق ماه فیش و برای پکیج قدیمی و دریافت بی جلسه، ماه دریافت ملاک است. رسید دیررس با همین قواعد در گزارش زنده دیده می شود؛ بستن ماه جلوی آن را نمی گیرد."));
            b.Add(HelpBlock.Feature(IconPayments, "واریز به درمانگر بابت ماه قبل",
                "در تب «ماهانه»، کنار نام درمانگر «ثبت واریز» را بزنید. پنجره می پرسد «این واریز بابت کدام ماه است؟»؛ فقط ماه هایی که مانده دارند را نشان می دهد و برای چند ماه می توانید ماه دیگری اضافه کنید. تاریخ واقعی واریز پیش فرض امروز است و ماه بدهی را فقط از همان پرسش انتخاب می کنید. پنجره قدیمی گزارش بازه ای فقط برای دیدن است و پرداخت ندارد. در نمای جلسات و گزارش ارزیابی عملکرد نیز با دو تاریخ شمسی می توانید از شروع تا پایان را ببینید. هر دو روز حساب می شوند."));
            b.Add(HelpBlock.Feature(IconReports, "گزارش سهم ها",
                "تب «گزارش سهم ها» ناخالص، تخفیف به تفکیک پرداخت کننده (کلینیک، درمانگر یا هر دو)، خالص، وصولی، مانده دریافت نشده و سهم هر درمانگر و کلینیک را برای هر دریافت نشان می دهد. برای دیدن مبلغ و مانده تسویه، ماه شمسی کامل انتخاب کنید. فیلتر نوع قرارداد روی جزئیات اکسل و چاپ اعمال می شود. عنوان و نام خروجی بازه را نشان می دهند. منبع داده و وضعیت تایید تغییرات مالی در خروجی می آیند. برای تغییر نگه داشته یا رد شده، «تغییرات منتظر بررسی» را باز کنید."));
            b.Add(HelpBlock.Feature(IconPersonnel, "حقوق کارمند بابت ماه قبل",
                "حقوق هر کارمند به ماه فیش حقوقی او تعلق دارد. اگر فیش ماه قبل را امروز پرداخت کنید، حقوق همچنان بابت همان ماه حساب می شود و فقط خروج پول در ماهی دیده می شود که پرداخت را ثبت کرده اید."));
            b.Add(HelpBlock.Warning("فقط آنلاین: تب «ماهانه» و ثبت واریز درمانگر به اتصال اینترنت و ورود آنلاین نیاز دارند و در حالت آفلاین نمایش داده نمی شوند. درمانگر گزارش ماهانه خودش را فقط در نسخه وب یا اپ می بیند؛ ویندوز برای نقش درمانگر بخش مالی ندارد."));
            b.Add(HelpBlock.Steps(
                "بازه زمانی را انتخاب کنید.",
                "تب دریافت ها را برای ورودی پول و تب هزینه ها را برای خروجی پول باز کنید.",
                "برای هزینه تازه، دکمه ثبت هزینه را بزنید و دسته آن را درست انتخاب کنید.",
                "برای واریز به درمانگر، به تب «ماهانه» بروید و «ثبت واریز» را بزنید."));
        }
        else if (IsTech(role))
        {
            // Technical managers get a single read-only warning.
            b.Add(HelpBlock.Warning("برای نقش مسئول فنی، این بخش خواندنی است: اعداد را می بینید ولی ثبت و ویرایش پرداخت و هزینه بسته است."));
        }
        else
        {
            // Every remaining role gets the reception paragraph.
            b.Add(HelpBlock.Paragraph("به عنوان مسئول پذیرش، دریافت های روز را ثبت می کنید و نمای کلی را می بینید. تصمیم های سطح کلینیک مانند تسویه درمانگر با مدیر است."));
        }

        // Shared by every role, before the finance questions.
        b.Add(HelpBlock.Tip("همه مبلغ ها به تومان هستند. زیر هر کادر مبلغ، عدد به حروف هم نوشته می شود تا اشتباه صفر پیش نیاید."));
        // Managers ask for three screens, others for one. BlocksFor removes duplicates across the
        // three in the order given: for example, an id listed under both the financial and monthly
        // hints is emitted with the financial questions and skipped when the monthly ones are
        // reached.
        b.AddRange(IsManager(role)
            ? FinanceFaqFor(role, "financial", "monthly", "settlement")
            : FinanceFaqFor(role, "financial"));
        b.Add(OfflineNote());

        if (IsCustom(role))
        {
            b.Add(CustomAccessNote());
        }

        return Build(
            title: "مالی",
            intro: "دفتر پول کلینیک: چه آمد، چه رفت و چه ماند.",
            b.ToArray());
    }

    /// <summary>
    /// Same content for every role; only the custom-role note depends on the role.
    /// </summary>
    private static HelpArticle Therapists(string role)
    {
        // Steps, profile and settlement features, the temporary-password warning and the archive
        // question, in this fixed order.
        var blocks = new List<HelpBlock>
        {
            HelpBlock.Steps(
                "دکمه درمانگر جدید را بزنید.",
                "نام، تخصص و اطلاعات تماس را وارد کنید.",
                "درصد سهم کلینیک و درمانگر را مشخص کنید. اگر خالی بگذارید، پیش فرض کلینیک اعمال می شود.",
                "مدت پیش فرض جلسه را بگذارید تا تقویم خودش آن را بردارد.",
                "ذخیره کنید. حساب کاربری درمانگر همراه همین فرم ساخته می شود."),
            HelpBlock.Feature(IconTherapists, "پرونده درمانگر",
                "روی هر درمانگر که بزنید، پرونده کامل او باز می شود: جلسه ها، سهم مالی، مدارک، ارزیابی ماهانه و نظرسنجی مراجعینش."),
            HelpBlock.Feature(IconFinancial, "تسویه",
                "گزارش سهم درمانگر، جلسه ها و مبلغ ها را در یک بازه جمع می زند. سهم از پولی حساب می شود که واقعا گرفته شده و پس داده نشده، با درصد شرایط خدمت ذخیره شده روی جلسه یا نوبت؛ اگر چنین شرایطی نباشد، درصد تاریخ رسید ملاک است. برای آزمون، درصد روز فرستادن آزمون ذخیره می شود. واریز بابت هر ماه را در بخش مالی، تب «ماهانه» ثبت کنید."),
            HelpBlock.Warning("به هر درمانگر یک رمز موقت بدهید و از او بخواهید در اولین ورود، از بخش حساب من رمزش را عوض کند."),
            HelpBlock.Faq("درمانگری رفته است. حذف کنم؟", "او را آرشیو کنید، حذف نکنید. آرشیو، نام او را از فهرست های انتخاب برمی دارد ولی جلسه ها و سابقه مالی اش دست نخورده می ماند.", ""),
        };

        if (IsCustom(role))
        {
            blocks.Add(CustomAccessNote());
        }

        return Build(
            title: "درمانگرها",
            intro: "روان شناسان و مشاوران کلینیک، سهم مالی و کارنامه هر کدام.",
            blocks.ToArray());
    }

    /// <summary>
    /// Same content for every role apart from the custom-role note.
    /// </summary>
    private static HelpArticle Personnel(string role)
    {
        var blocks = new List<HelpBlock>
        {
            HelpBlock.Paragraph("کارکنان غیردرمانی کلینیک اینجا هستند: مسئول پذیرش، مسئول فنی، حسابدار، نیروی خدماتی و هر سمت سازمانی دیگری که تعریف می کنید."),
            HelpBlock.Steps(
                "دکمه کارمند جدید را بزنید.",
                "نام، سمت و اطلاعات تماس را وارد کنید.",
                "برای سمت آزاد، بخش هایی را که این فرد باید ببیند تیک بزنید.",
                "یک رمز موقت بگذارید و ذخیره کنید. حساب کاربری همراه همین فرم ساخته می شود."),
            HelpBlock.Feature(IconPersonnel, "حضور، مرخصی و حقوق",
                "روی هر کارمند که بزنید، می توانید حضور روزانه، درخواست های مرخصی و فیش حقوق او را ثبت و بررسی کنید. حقوق مال ماه فیش است؛ پرداختش در ماهی که پول را داده اید خروج پول حساب می شود."),
            HelpBlock.Warning("تیک های دسترسی را با دقت بزنید: هر تیک، یک بخش کامل از اطلاعات کلینیک را برای آن فرد باز می کند. اگر تیکی نزنید، او فقط حساب شخصی خودش را می بیند."),
            HelpBlock.Faq("یک نفر هم منشی است و هم درمانگر. چه کنم؟", "برای او دو حساب جدا بسازید. هر حساب در فرپاد دقیقا یک نقش دارد و این عمدی است: با دو حساب، دسترسی هر کار روشن و قابل حسابرسی می ماند.", ""),
        };

        if (IsCustom(role))
        {
            blocks.Add(CustomAccessNote());
        }

        return Build(
            title: "پرسنل",
            intro: "کارکنان کلینیک، سطح دسترسی هر کدام، و حضور و حقوقشان.",
            blocks.ToArray());
    }

    /// <summary>
    /// Fixed blocks for every role, plus a technical-manager paragraph placed before the resend
    /// question.
    /// </summary>
    private static HelpArticle Surveys(string role)
    {
        var blocks = new List<HelpBlock>
        {
            HelpBlock.Paragraph("نظرسنجی، نظر مراجع را بعد از جلسه می پرسد. لینک نظرسنجی با پیامک می رود و مراجع آن را روی گوشی پر می کند."),
            HelpBlock.Steps(
                "یک نظرسنجی بسازید یا نمونه آماده را بردارید.",
                "پرسش ها را اضافه کنید: امتیازی، بله و خیر، یا متنی.",
                "نظرسنجی را فعال کنید.",
                "برای فرستادن، مراجع را انتخاب کنید و ارسال را بزنید. می توانید برای چند نفر با هم بفرستید."),
            HelpBlock.Feature(IconReports, "گزارش ها",
                "پاسخ ها را هم به تفکیک هر مراجع می بینید و هم به صورت مقایسه درمانگرها روی پرسش های امتیازی."),
            HelpBlock.Tip("پرسش ها را کم و روشن نگه دارید. نظرسنجی سه پرسشی پاسخ می گیرد؛ نظرسنجی پانزده پرسشی نه."),
        };

        // Only technical managers get this extra paragraph; no other role test runs in this
        // builder apart from the custom check.
        if (IsTech(role))
        {
            blocks.Add(HelpBlock.Paragraph("به عنوان مسئول فنی، نتیجه نظرسنجی ها را برای نظارت بر کیفیت خدمات می بینید."));
        }

        // Added after the optional technical paragraph, so the question follows it for technical
        // managers.
        blocks.Add(HelpBlock.Faq("مراجع پاسخ نداده. دوباره بفرستم؟", "بله. از فهرست پاسخ ها همان دعوت را انتخاب کنید و ارسال یادآوری را بزنید؛ نظرسنجی تازه ای ساخته نمی شود.", ""));

        if (IsCustom(role))
        {
            blocks.Add(CustomAccessNote());
        }

        return Build(
            title: "نظرسنجی",
            intro: "ساخت، ارسال و تحلیل نظر مراجعین.",
            blocks.ToArray());
    }

    /// <summary>
    /// Same content for every role apart from the custom-role note.
    /// </summary>
    private static HelpArticle PsychTests(string role)
    {
        var blocks = new List<HelpBlock>
        {
            HelpBlock.Paragraph("کاتالوگ آزمون های استاندارد. آزمون را به مراجع تخصیص می دهید، او لینکش را با پیامک می گیرد و روی گوشی پاسخ می دهد. نمره گذاری خودکار انجام می شود."),
            HelpBlock.Steps(
                "از تب کاتالوگ، آزمون مورد نظر را انتخاب کنید.",
                "مراجع را انتخاب کنید و تخصیص را بزنید.",
                "اگر می خواهید لینک همان لحظه پیامک شود، گزینه ارسال پیامک را فعال بگذارید.",
                "نتیجه را پس از پاسخ مراجع، در تب تاریخچه یا در پرونده خودش ببینید."),
            HelpBlock.Feature(IconLock, "نتیجه برای مراجع",
                "نتیجه به طور پیش فرض برای مراجع باز نمی شود. اگر خواستید او نتیجه را ببیند، اشتراک گذاری را روشن کنید. هر وقت بخواهید می توانید پس بگیرید."),
            HelpBlock.Tip("در فرم های دارای جدول هنجار، جنسیت پاسخ دهنده را مطابق خود فرد انتخاب کنید و وضعیت بستری را با اطلاعات مرکز هماهنگ کنید. وقتی فقط نمره خام نمایش داده می شود (مانند بانوان در نسخه فعلی میلون)، از آن برچسب بالینی یا نمره استاندارد برداشت نکنید. فرم های ویژه بزرگسالان برای افراد زیر ۱۸ سال مناسب نیستند."),
            HelpBlock.Warning("لینک آزمون شخصی است. آن را برای فرد دیگری نفرستید و اگر اشتباه فرستادید، از همان صفحه لینک را باطل کنید."),
            HelpBlock.Faq("چرا نمره را در فهرست نمی بینم؟", "فهرست عمدا بی نمره است. نمره اطلاعات محرمانه بالینی است و فقط در صفحه نتیجه و برای نقش های مجاز باز می شود.", ""),
        };

        if (IsCustom(role))
        {
            blocks.Add(CustomAccessNote());
        }

        return Build(
            title: "آزمون های روان شناسی",
            intro: "کاتالوگ آزمون ها، ارسال به مراجع، تاریخچه و آمار.",
            blocks.ToArray());
    }

    /// <summary>
    /// Same content for every role apart from the custom-role note. The blocks describe workshop
    /// money, which is kept out of the general finance report.
    /// </summary>
    private static HelpArticle Workshops(string role)
    {
        var blocks = new List<HelpBlock>
        {
            HelpBlock.Steps(
                "دکمه کارگاه جدید را بزنید و عنوان، دسته و مدرس را وارد کنید.",
                "جلسه های کارگاه را با تاریخ و ساعت اضافه کنید.",
                "تعرفه شرکت را بگذارید.",
                "شرکت کنندگان را ثبت کنید و مبلغ دریافتی هر نفر را وارد کنید.",
                "حضور و غیاب هر جلسه را ثبت کنید."),
            HelpBlock.Feature(IconWorkshop, "ظرفیت و لیست انتظار",
                "ظرفیت کارگاه را هنگام ساخت وارد می کنید. در ویندوز، وقتی کارگاه پر باشد ثبت نام تازه پذیرفته نمی شود. ثبت نام از نسخه وب یا اپ و تبدیل متقاضی کمپین، اگر ظرفیت پر باشد در «لیست انتظار» می نشیند. فرد منتظر صندلی را اشغال نمی کند و خودکار به ثبت نام قطعی تبدیل نمی شود؛ با خالی شدن جا، وضعیتش را خودتان عوض کنید."),
            HelpBlock.Feature(IconPayments, "اقساط شرکت کننده",
                "در اقساط هر شرکت کننده، مبلغ قرارداد و پیش پرداخت را بنویسید و برای هر قسط مبلغ و سررسید بگذارید؛ جمع قسط ها باید با مانده قرارداد برابر باشد. وقتی پول واقعا رسید، مبلغ، تاریخ و روش را وارد کنید و «ثبت رسید پرداخت» را بزنید. ساختن قسط پول دریافت شده نیست. اگر رسیدی اشتباه است، آن را باطل کنید؛ ابطال، پول را به حساب بانکی کسی برنمی گرداند."),
            HelpBlock.Feature(IconWorkshop, "گواهی پایان",
                "پس از پایان کارگاه، برای شرکت کنندگان گواهی صادر کنید. طرح گواهی، زبان و امضا و مهر در تنظیمات گواهی تعیین می شود."),
            HelpBlock.Feature(IconPayments, "پول کارگاه",
                "شهریه شرکت کنندگان، اقساط، هزینه ها و سهم مدرس هر کارگاه در «مالی کارگاه» همان کارگاه دیده می شوند و عمدا وارد گزارش مالی عمومی کلینیک نمی شوند تا حساب کارگاه ها جدا و روشن بماند."),
            HelpBlock.Tip("برای مهمان یا کسی که با تخفیف می آید، هنگام ثبت نامش تیک «ثبت هزینه بدون بدهی» را بزنید: همان مبلغی که واقعا گرفته اید تعرفه او می شود و بدهکار نمی ماند."),
            HelpBlock.Feature(IconPayments, "لغو ثبت نام و بازپرداخت",
                "لغو ثبت نام به تنهایی پولی برنمی گرداند. وقتی تمام یا بخشی از شهریه را واقعا پس دادید، مدیر در نسخه وب یا اپ «ثبت بازپرداخت» را می زند و مبلغ، تاریخ واقعی بازپرداخت، روش و دلیل را می نویسد. بازپرداخت از دریافتی همان کارگاه کم می شود و با تاریخ در مالی کارگاه دیده می شود؛ ویندوز دکمه ثبت بازپرداخت ندارد. لغو کارگاه یا لغو ثبت نام یک نفر برای کلینیک اعلان پیگیری می سازد."),
            HelpBlock.Warning("فقط آنلاین: مالی کارگاه و اقساط در ویندوز به اتصال اینترنت و ورود آنلاین نیاز دارند و دسترسی مالی مدیر می خواهند؛ داشتن دسترسی ثبت نام، دسترسی مالی نیست."),
            HelpBlock.Faq("گواهی را اشتباه صادر کردم.", "گواهی را ابطال کنید. شماره آن در سابقه می ماند و گواهی درست با شماره تازه صادر می شود.", ""),
        };

        if (IsCustom(role))
        {
            blocks.Add(CustomAccessNote());
        }

        return Build(
            title: "کارگاه ها",
            intro: "کارگاه ها و دوره های آموزشی: از ثبت نام تا حضور و غیاب و گواهی.",
            blocks.ToArray());
    }

    /// <summary>
    /// Same content for every role apart from the custom-role note.
    /// </summary>
    private static HelpArticle Letters(string role)
    {
        var blocks = new List<HelpBlock>
        {
            HelpBlock.Paragraph("دفتر نامه های رسمی کلینیک: نامه وارده و صادره، با شماره خودکار و سربرگ کلینیک."),
            HelpBlock.Steps(
                "دکمه نامه جدید را بزنید و نوع نامه را انتخاب کنید.",
                "گیرنده و موضوع را بنویسید. شماره نامه خودکار گرفته می شود.",
                "متن را بنویسید و در صورت نیاز فایل پیوست کنید.",
                "برای گرفتن امضا، نامه را به همکار بعدی ارجاع دهید.",
                "در پایان، نامه را چاپ کنید. لحظه چاپ خودکار ثبت می شود."),
            HelpBlock.Feature(IconLetters, "امضا", "تصویر امضای خودتان را یک بار در بخش حساب من بارگذاری کنید. از آن به بعد امضای نامه با یک کلیک انجام می شود."),
            HelpBlock.Warning("نامه ها فقط برای کسانی دیده می شوند که در گردش آن نامه هستند. اگر نامه ای را نمی بینید، برای شما فرستاده نشده."),
            HelpBlock.Faq("شماره نامه از کجا می آید؟", "وقتی آنلاین باشید شماره را سرور می دهد تا در کل کلینیک یکتا بماند. اگر اینترنت نباشد، شماره محلی گرفته می شود؛ پس نامه های بدون اینترنت را پیش از تحویل رسمی یک بار بازبینی کنید.", ""),
        };

        if (IsCustom(role))
        {
            blocks.Add(CustomAccessNote());
        }

        return Build(
            title: "نامه نگاری",
            intro: "مکاتبات رسمی کلینیک، از نگارش تا امضا و چاپ.",
            blocks.ToArray());
    }

    /// <summary>
    /// Shared password and signature blocks first; therapists get an extra record feature before
    /// the password-sharing warning.
    /// </summary>
    private static HelpArticle MyAccount(string role)
    {
        var blocks = new List<HelpBlock>
        {
            HelpBlock.Feature(IconPerson, "رمز عبور", "رمز خودتان را از همین صفحه عوض کنید. اگر مدیر به شما رمز موقت داده، اولین کارتان همین باشد."),
            HelpBlock.Feature(IconLetters, "امضای شما", "یک بار تصویر امضای خود را (فایل PNG) بارگذاری کنید. از آن به بعد امضای نامه ها با یک کلیک انجام می شود. در اپلیکیشن موبایل می توانید امضا را با انگشت بکشید."),
            HelpBlock.Steps(
                "روی تغییر رمز بزنید.",
                "رمز فعلی و رمز تازه را وارد کنید.",
                "رمز تازه را طولانی و به یاد ماندنی انتخاب کنید.",
                "ذخیره کنید. از دفعه بعد با رمز تازه وارد می شوید."),
        };

        // Only therapists get the evaluation record feature, placed before the shared warning.
        if (IsTherapist(role))
        {
            blocks.Add(HelpBlock.Feature(IconReports, "کارنامه شما", "میانگین ارزیابی ها و نظر مراجعین درباره کار شما اینجا دیده می شود. هویت ارزیاب هرگز نشان داده نمی شود؛ فقط نمره هر پرسش."));
        }

        // Added for every role after the optional therapist feature.
        blocks.Add(HelpBlock.Warning("رمز خود را با هیچ کس، حتی همکار، در میان نگذارید. هر کاری که با حساب شما انجام شود، به نام شما ثبت می شود."));

        if (IsCustom(role))
        {
            blocks.Add(CustomAccessNote());
        }

        return Build(
            title: "حساب من",
            intro: "اطلاعات حساب خودتان: رمز، امضا و صورت حساب.",
            blocks.ToArray());
    }

    /// <summary>
    /// Settings article: shared clinic, rooms, backup and sync blocks, then manager or technical
    /// additions, a shared question and the custom note.
    /// </summary>
    private static HelpArticle Settings(string role)
    {
        // Base blocks for every role, including the sync failure explanation and the steps for
        // retrying or discarding stuck items.
        var blocks = new List<HelpBlock>
        {
            HelpBlock.Feature(IconSettings, "اطلاعات کلینیک",
                "نام، لوگو، ساعت کاری و روزهای تعطیل. این اطلاعات روی سربرگ نامه ها، گواهی ها، تقویم، نوبت دهی و تنظیمات وب هم اثر دارند. روز تنظیم نشده از شنبه تا پنجشنبه بازه روزهای باز هفته را می گیرد. جمعه فقط با تنظیم صریح باز است. در فرم نوبت، ساعت های قابل انتخاب با تغییر تاریخ یا مشاور، بازه همان روز را نشان می دهند."),
            HelpBlock.Feature(IconCalendar, "اتاق ها",
                "اتاق های کلینیک را اینجا تعریف کنید تا در نوبت دهی قابل انتخاب باشند."),
            HelpBlock.Feature(IconSync, "پشتیبان گیری",
                "پشتیبان گیری خودکار است و نیازی به دکمه یا تنظیم ندارد. اطلاعات شما با سرور همگام می شود؛ چراغ بالای صفحه نشان می دهد آخرین همگام سازی کی بوده است."),
            HelpBlock.Feature(IconSync, "همگام سازی ناموفق",
                "«دریافت اطلاعات ناموفق» یعنی دریافت از سرور کامل نشده و اطلاعات هنوز به روز نیست؛ اینترنت را وارسی کنید. اگر یک مورد دریافت شده قابل ثبت نباشد، به تنهایی کنار گذاشته می شود (قرنطینه) و در «موارد نیازمند پیگیری در همگام سازی» می ماند؛ بقیه اطلاعات ادامه پیدا می کنند. تا حل نشدن آن مورد، همگام سازی کامل حساب نمی شود."),
            HelpBlock.Steps(
                "روی وضعیت همگام سازی پایین پنجره بزنید و دلیل هر مورد را بخوانید.",
                "برای مورد دریافت نشده «دوباره دریافت کن» را بزنید. اگر باز خطا داد، متن آن را به پشتیبانی بدهید؛ «دور بینداز» برای این موارد نیست.",
                "برای تغییری که به سرور نرسیده «دوباره بفرست» را بزنید. «دور بینداز» فقط برای کنار گذاشتن همان تغییر ارسال نشده است؛ مطمئن نیستید، آن را نزنید.",
                "اگر «ورود آنلاین لازم است» دیدید، روی همان وضعیت بزنید و دوباره وارد شوید. تغییرات ذخیره شده روی همین رایانه از بین نمی روند."),
            HelpBlock.Feature(IconInfo, "اعلان روی گوشی",
                "دریافت اعلان نوبت روی گوشی را هر کاربر (مدیر، پذیرش، درمانگر) خودش در نسخه وب یا اپ، از تنظیمات و گزینه «دریافت اعلان ها روی این دستگاه» روشن می کند و اجازه مرورگر را می پذیرد. ویندوز این گزینه را ندارد."),
        };

        // Manager branch: the assistant, SMS and gateway, card reader, the uncertain-transaction
        // warning and its question, license, and the share percentage warning.
        if (IsManager(role))
        {
            blocks.Add(HelpBlock.Feature(IconInfo, "دستیار کلینیک",
                "دستیار کلینیک فقط برای مدیر کلینیک و مدیر داخلی در محیط مدیریت فعال است و در فهرست دسترسی نقش های دیگر قرار نمی گیرد. در حالت قطع اینترنت، وضعیت محلی همگام سازی نمایش داده می شود و تایید کارت تغییر فقط با اینترنت و تا پایان مهلت انجام می شود. پس از ثبت تغییر روی سرور، کارت تا دریافت تغییر در همین ویندوز پیام انتظار نشان می دهد؛ اگر مورد دیگری در همین کلینیک هنوز نگه داشته شده باشد، پس از چند دریافت پیام می گوید ویندوز پس از رفع موارد نگه داشته شده به روز می شود. اگر اینترنت هنگام زدن «موافقم» قطع شود و پس از وصل شدن، حدود دو دقیقه بعد هم ثبتی روی سرور پیدا نشود، دکمه ها دوباره فعال می شوند و تلاش دوباره امن است. اگر فرم پرداخت باز باشد و نسخه پرداخت تغییر کند، متن واردشده در فرم می ماند و برای ثبت باید فرم را دوباره باز کنید."));
            blocks.Add(HelpBlock.Feature(IconPayments, "پیامک و درگاه پرداخت",
                "اعتبار پیامک، متن پیامک های خودکار و اتصال درگاه پرداخت از همین بخش تنظیم می شوند."));
            blocks.Add(HelpBlock.Feature(IconPayments, "کارتخوان",
                "پرداخت کارتی بدون هیچ تنظیمی ثبت می شود: در پنجره پرداخت روش «کارتخوان» را بزنید، مبلغ را روی خود کارتخوان وارد کنید و بعد از چاپ رسید موفق ذخیره کنید (ثبت دستی). اتصال مستقیم دستگاه به رایانه اختیاری و آزمایشی است و فقط وقتی کار می کند که شرکت ارائه دهنده کارتخوان «ارتباط با رایانه (PC-POS)» را روی دستگاه فعال کرده باشد."));
            blocks.Add(HelpBlock.Warning("اگر پنجره پرداخت گفت «نتیجه تراکنش معلوم نیست»، دوباره کارت نکشید. رسید کارتخوان را ببینید: اگر موفق چاپ شده، همان پرداخت را با شماره پیگیری رسید ثبت کنید؛ اگر چاپ نشده، چیزی ثبت نکنید."));
            blocks.Add(HelpBlock.Faq("«پیدا کردن خودکار کارتخوان» چیزی پیدا نکرد.",
                "طبیعی است و ایرادی در کار شما نیست. بیشتر کارتخوان ها تا وقتی شرکت ارائه دهنده شان PC-POS را فعال نکند به رایانه جواب نمی دهند. پرداخت ها را با ثبت دستی ادامه دهید؛ گزارش ها همچنان «کارتخوان» را درست نشان می دهند."));
            blocks.Add(HelpBlock.Feature(IconLock, "لایسنس",
                "وضعیت لایسنس، تاریخ اعتبار و تمدید. اگر اعتبار تمام شود، اطلاعات شما محفوظ می ماند و با تمدید، دسترسی بلافاصله برمی گردد. پیش از ساخت کلینیک در پنل وب، شماره موبایل حساب با کد پیامکی تأیید می شود. اگر شماره یا نام به کلینیک دیگری شبیه باشد، پیش از ساخت هشدار می بینید و می توانید به حساب قبلی برگردید."));
            // Last manager block, placed before the shared question that follows the branch.
            blocks.Add(HelpBlock.Warning("پیش از تغییر درصد سهم کلینیک یا تعرفه ها، در نظر بگیرید که درصد شرایط خدمت ذخیره شده روی نوبت و جلسه با تغییر تعرفه عوض نمی شود. اگر شرایطی ذخیره نشده باشد، تاریخ خود رسید ملاک درصد است، نه روز وارد کردنش در برنامه. تغییر درصد به تنهایی سهم رسیدهای قبلی را عوض نمی کند."));
        }
        else if (IsTech(role))
        {
            // Technical branch: a single paragraph. There is no else branch here, so any other
            // role gets only the base blocks and the question.
            blocks.Add(HelpBlock.Paragraph("به عنوان مسئول فنی، تنظیمات عمومی و اتاق ها در دسترس شما هستند. تنظیمات پول و لایسنس با مدیر کلینیک است."));
        }

        // Shared question after the role branches, before the custom-role note.
        blocks.Add(HelpBlock.Faq("تغییری دادم و اثری ندیدم.", "بعضی تنظیمات با باز کردن دوباره همان صفحه اعمال می شوند. اگر باز هم ندیدید، یک بار از برنامه خارج و دوباره وارد شوید.", ""));

        if (IsCustom(role))
        {
            blocks.Add(CustomAccessNote());
        }

        return Build(
            title: "تنظیمات",
            intro: "پیکربندی کلینیک. اینجا تصمیم هایی گرفته می شود که روی همه بخش های دیگر اثر دارند.",
            blocks.ToArray());
    }

    /// <summary>
    /// Services article: shared description, fee and steps blocks, then either the manager feature
    /// or the reception feature.
    /// </summary>
    private static HelpArticle Services(string role)
    {
        var blocks = new List<HelpBlock>
        {
            HelpBlock.Paragraph("فهرست خدمات کلینیک مثل دستگاه ها و خدمات تخصصی: تعرفه هر خدمت به تومان، مدت پیش فرض و اینکه در نوبت دهی دیده شود یا نه."),
            HelpBlock.Feature(IconSettings, "تعرفه به تومان", "تعرفه هر خدمت به تومان نوشته می شود و هنگام نوبت دهی خودکار می آید. تغییر تعرفه روی نوبت ها و جلسه های گذشته اثری ندارد و سابقه مالی دست نخورده می ماند."),
            HelpBlock.Feature(IconPayments, "پول خدمت مال کلینیک است", "پولی که برای یک خدمت کلینیک گرفته می شود صد درصد مال کلینیک است و سهم درمانگر نمی سازد، حتی اگر نوبتش با نام یک درمانگر ثبت شده باشد."),
            HelpBlock.Steps(
                "در فهرست، خدمت را با نامش جستجو کنید.",
                "برای خدمت تازه یا ویرایش، نام، تعرفه، مدت و فعال بودن را تعیین کنید.",
                "در نوبت دهی، خدمت را از فهرست انتخاب کنید تا تعرفه اش خودکار بیاید."),
            HelpBlock.Tip("خدمتی که غیرفعال کنید در نوبت های تازه دیده نمی شود، ولی سابقه نوبت ها و مراجعین قبلی کامل می ماند."),
        };

        // Manager or everyone else: every non-manager role, including technical managers and
        // therapists, gets the reception wording.
        if (IsManager(role))
        {
            blocks.Add(HelpBlock.Feature(IconPerson, "کار مدیر", "مدیر کلینیک خدمت تازه تعریف می کند، تعرفه را عوض می کند یا خدمتی را غیرفعال می کند."));
        }
        else
        {
            blocks.Add(HelpBlock.Feature(IconInfo, "برای پذیرش", "مسئول پذیرش فهرست و تعرفه خدمات را برای نوبت دهی می بیند. عوض کردن تعرفه فقط با مدیر کلینیک است."));
        }

        if (IsCustom(role))
        {
            blocks.Add(CustomAccessNote());
        }

        return Build(
            title: "خدمات کلینیک",
            intro: "خدمات و دستگاه های کلینیک و تعرفه هر کدام.",
            blocks.ToArray());
    }

    /// <summary>
    /// Same content for every role apart from the custom-role note.
    /// </summary>
    private static HelpArticle Campaigns(string role)
    {
        var blocks = new List<HelpBlock>
        {
            HelpBlock.Paragraph("اینجا تبلیغ های کلینیک و کسانی را می بینید که از راه صفحه ثبت نام آن تبلیغ ها اعلام علاقه کرده اند (متقاضیان)."),
            HelpBlock.Warning("ساختن، ویرایش و روشن یا خاموش کردن کمپین فقط در اپ و نسخه وب انجام می شود. در ویندوز پیوند صفحه ثبت نام، بارکد آن و فهرست متقاضیان را دارید."),
            HelpBlock.Steps(
                "فهرست کمپین ها را باز کنید و شمار بازدید، پیامک ها و ثبت نام ها را ببینید.",
                "پیوند صفحه ثبت نام را کپی کنید یا تصویر بارکدش را برای چاپ پوستر ذخیره کنید.",
                "متقاضیان تازه را در تب متقاضیان ببینید و یادداشت تماس و زمان یادآوری را ثبت کنید.",
                "متقاضی را به شرکت کننده کارگاه یا پرونده مراجع کلینیک تبدیل کنید."),
            HelpBlock.Feature(IconPayments, "تبدیل متقاضی به شرکت کننده", "متقاضی ای که به شرکت کننده کارگاه تبدیل می شود، اول «در انتظار پرداخت» است؛ پول فقط وقتی ثبت می شود که واقعا گرفته شده باشد."),
            HelpBlock.Faq("می توانم از ویندوز کمپین تازه بسازم؟", "نه. طراحی صفحه ثبت نام و زمان ارسال پیامک ها در اپ یا نسخه وب انجام می شود و نتیجه خودکار به ویندوز هم می رسد.", ""),
        };

        if (IsCustom(role))
        {
            blocks.Add(CustomAccessNote());
        }

        return Build(
            title: "کمپین\u200cها",
            intro: "تبلیغ های کلینیک، پیوند صفحه ثبت نام و پیگیری متقاضیان.",
            blocks.ToArray());
    }

    /// <summary>
    /// Held-changes article: the same explanation and steps for every role, plus a warning appended
    /// for roles that cannot open the page.
    /// </summary>
    private static HelpArticle HeldChanges(string role)
    {
        var blocks = new List<HelpBlock>
        {
            HelpBlock.Paragraph("اگر هنگام همگام سازی، نوبت یا تغییر ثبت شده به دلیل تداخل با رایانه یا اپ دیگر روی سرور نگه داشته شود، به جای گم شدن در این صفحه دیده می شود."),
            HelpBlock.Steps(
                "روی دکمه تغییرات نگه داشته روی سرور در نوار کناری بزنید.",
                "توضیح ساده هر مورد را بخوانید و دکمه اصلاح یا اعمال را بزنید یا پرونده محلی همان مورد را ویرایش کنید.",
                "اگر این تغییر دیگر نیاز نیست، کنار گذاشتن را بزنید و دلیل را بنویسید."),
            HelpBlock.Feature(IconSync, "نمایش آفلاین",
                "هنگام قطع اینترنت آخرین فهرست دریافت شده و موارد معطل همین رایانه نمایش داده می شوند. پس از اتصال، فهرست را برای دیدن تصمیم سرور تازه کنید."),
            HelpBlock.Tip("در اصلاح سریع، تاریخ و ساعت شروع جابه جا می شوند و مدت نوبت حفظ می شود. برای تغییر مدت، ویرایشگر نوبت را باز کنید."),
            HelpBlock.Tip("اگر کارتخوان وجه گرفت و نوبت ثبت نشد، رسید در پرونده مراجع نگه داشته می شود. برای درخواست نامشخص، پیش از دریافت دوباره، رسید دستگاه را با شماره فاکتور نشان داده شده تطبیق دهید."),
        };

        // The warning is added after the shared blocks instead of replacing them, so a role
        // without access still sees the full explanation, followed by the warning.
        if (!ClinicManager.Core.Models.RoleAccess.CanViewHeldChanges(role))
        {
            blocks.Add(HelpBlock.Warning("این بخش فقط برای مدیر کلینیک و مسئول پذیرش در دسترس است."));
        }

        if (IsCustom(role))
        {
            blocks.Add(CustomAccessNote());
        }

        // Fixed title and intro; only the access warning and the custom note change with the role.
        return Build(
            title: "تغییرات نگه داشته روی سرور",
            intro: "دیدن و برطرف کردن تغییرهایی که سرور به دلیل تداخل موقت نگه داشته است.",
            blocks.ToArray());
    }

    /// <summary>همه صفحه‌هایی که راهنمای خودشان را دارند.</summary>
    public static IReadOnlyList<HelpPageKey> AllPages { get; } =
        [.. Enum.GetValues<HelpPageKey>().Where(k => k != HelpPageKey.Fallback)];
}
}
