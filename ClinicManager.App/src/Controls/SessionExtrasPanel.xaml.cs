/*
 * Shows and edits the extra charges attached to a session, in two modes. After LoadAsync, each
 * add, correction or deletion goes to SessionExtraChargeService, and the list is then reloaded
 * from it. In draft mode, opened by BeginDraft, changes only alter the in-memory _drafts list
 * until SaveDraftAsync hands that list to the service with the new session's id. Both modes pass
 * through WriteAsync, redraw with Present and raise Changed. A single inline editor card serves
 * both new and existing rows, and its visibility decides where errors appear and whether the add
 * button shows.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ClinicManager.App.Infrastructure;
using ClinicManager.App.Views.Shared;
using ClinicManager.Core.Models;
using ClinicManager.Services;

namespace ClinicManager.App.Controls;

/// <summary>
/// Session extra charges list.
/// Bound (<see cref="LoadAsync"/>): adds, corrections and deletions save through the
/// extra-charge service, keeping the row identity; deletions ask for confirmation first.
/// Draft (<see cref="BeginDraft"/> / <see cref="SaveDraftAsync"/>): extras collected
/// before the session exists are saved once it has been created.
/// </summary>
public partial class SessionExtrasPanel : UserControl
{
    /// <summary>
    /// Rows collected in draft mode; Present shows these same instances, so an edit changes them in
    /// place.
    /// </summary>
    private readonly List<SessionExtraCharge> _drafts = new();
    private SessionExtraChargeService? _service;
    /// <summary>
    /// The row open in the editor; null means the editor adds a new row.
    /// </summary>
    private SessionExtraCharge? _editing;
    private int _sessionId;
    private bool _editable;
    /// <summary>
    /// True while a service call is running; every click handler returns early while it is set.
    /// </summary>
    private bool _busy;
    private bool _hasRows;

    public event System.EventHandler? Changed;

    public bool IsDraft { get; private set; }

    /// <summary>
    /// Sums the amounts of the draft rows; a deleted draft row is removed from the list, so it is
    /// not counted.
    /// </summary>
    public decimal DraftTotal => _drafts.Sum(e => e.Amount);

    public SessionExtrasPanel()
    {
        InitializeComponent();
    }

    /// <summary>Reads the session's extras through the service and shows them.</summary>
    public async Task LoadAsync(int sessionId, bool editable, SessionExtraChargeService service)
    {
        IsDraft = false;
        _sessionId = sessionId;
        _editable = editable;
        _service = service;
        // Any failure from the service, including one during the reload after a save, ends in
        // ShowLoadError rather than propagating.
        try
        {
            Present(await service.ListAsync(sessionId), editable);
        }
        catch (System.Exception ex)
        {
            ShowLoadError(ex);
        }
    }

    /// <summary>
    /// Leaves the panel visible but read-only, because clearing _editable makes every add, edit,
    /// delete and save path return early.
    /// </summary>
    public void ShowLoadError(System.Exception error)
    {
        SetError(UserFacingError.Safe(error, "دریافت خدمات ناموفق بود؛ صفحه را دوباره باز کنید."));
        SetState("");
        AddButton.Visibility = Visibility.Collapsed;
        RootCard.Visibility = Visibility.Visible;
        _editable = false;
    }

    /// <summary>Collects extras for a session that does not exist yet (new-session dialog).</summary>
    public void BeginDraft(bool editable)
    {
        IsDraft = true;
        Present(_drafts, editable);
    }

    /// <summary>Saves the collected extras for the newly created session.</summary>
    public async Task SaveDraftAsync(int sessionId, SessionExtraChargeService service)
    {
        // Does nothing for a bound panel, so callers can invoke it whatever the mode.
        if (!IsDraft) return;
        await service.SaveDraftAsync(sessionId, _drafts);
    }

    internal void Present(IEnumerable<SessionExtraCharge> rows, bool editable)
    {
        _editable = editable;
        SetError("");
        // Soft-deleted rows are dropped from both the list and the total.
        var active = rows.Where(e => !e.IsDeleted).ToList();
        // Each bound item keeps the model instance itself in Row, next to its formatted amount and
        // whether the edit and delete actions show.
        Rows.ItemsSource = active.Select(e => new
        {
            e.Title,
            Row = e,
            Money = Toman(e.Amount),
            Actions = editable ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed
        }).ToList();
        var total = active.Sum(e => e.Amount);
        TotalText.Text = Toman(total);
        // The running total only adds anything once there are two rows to add up.
        TotalRow.Visibility = active.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        _hasRows = active.Count > 0;
        SetState(_hasRows ? "" : "هنوز خدمتی برای این جلسه ثبت نشده است.");
        // A read-only panel with no rows is hidden completely; an editable one stays visible so it
        // can offer the add button.
        RootCard.Visibility = editable || _hasRows ? Visibility.Visible : Visibility.Collapsed;
        SyncChrome();
    }

    private static string Toman(decimal amount) => ClinicManager.Core.Money.TomanText.Grouped(amount) + " تومان";

    private void SetState(string text)
    {
        StateText.Text = text;
        StateBox.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// A message goes into the editor's box while the editor is open and into the panel's box
    /// otherwise; the other box is cleared, and empty text clears both.
    /// </summary>
    private void SetError(string text)
    {
        var editing = EditorCard.Visibility == Visibility.Visible;
        EditorErrorText.Text = editing ? text : "";
        EditorErrorBox.Visibility = editing && !string.IsNullOrEmpty(text) ? Visibility.Visible : Visibility.Collapsed;
        ErrorText.Text = editing ? "" : text;
        ErrorBox.Visibility = !editing && !string.IsNullOrEmpty(text) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The add button shows only when the panel is editable and the editor is closed; the
    /// empty-list message hides while editing and comes back afterwards.
    /// </summary>
    private void SyncChrome()
    {
        var editing = EditorCard.Visibility == Visibility.Visible;
        AddButton.Visibility = _editable && !editing ? Visibility.Visible : Visibility.Collapsed;
        if (editing) StateBox.Visibility = Visibility.Collapsed;
        else if (!string.IsNullOrEmpty(StateText.Text)) StateBox.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The editor is made visible before SetError and SyncChrome run, because both read its
    /// visibility.
    /// </summary>
    private void OpenEditor(SessionExtraCharge? row)
    {
        _editing = row;
        TitleBox.Text = row?.Title ?? "";
        AmountBox.Amount = row?.Amount ?? 0m;
        EditorTitle.Text = row == null ? "خدمت تازه" : "اصلاح خدمت";
        SaveButton.Content = row == null ? "ثبت خدمت" : "ثبت اصلاح";
        EditorCard.Visibility = Visibility.Visible;
        SetError("");
        SyncChrome();
        TitleBox.Focus();
    }

    private void CloseEditor()
    {
        EditorCard.Visibility = Visibility.Collapsed;
        _editing = null;
        SetError("");
        SyncChrome();
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        if (!_editable || _busy) return;
        OpenEditor(null);
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's Tag must hold the row; any other sender is ignored.
        if (!_editable || _busy || sender is not Button { Tag: SessionExtraCharge row }) return;
        OpenEditor(row);
    }

    private void Dismiss_Click(object sender, RoutedEventArgs e)
    {
        // Ignored during a save, so the editor and the values being written stay in place.
        if (!_busy) CloseEditor();
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Adds a row when none is open; otherwise corrects _editing.
        await WriteAsync(false, _editing);
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (!_editable || _busy || sender is not Button { Tag: SessionExtraCharge row }) return;
        // Cancelling the confirmation leaves everything unchanged.
        if (!ConfirmDialog.Show(
                "حذف خدمت اضافه",
                "«" + row.Title + "» از صورتحساب این جلسه برداشته می‌شود و مانده جلسه دوباره حساب می‌شود. این تغییر در سابقه کلینیک ثبت می‌شود.",
                "تأیید", "انصراف", ConfirmType.Question, Window.GetWindow(this)))
            return;
        await WriteAsync(true, row);
    }

    /// <summary>
    /// Returns the first message that applies, or null when the input is valid: first a blank or
    /// whitespace title, then an amount of zero or less.
    /// </summary>
    internal static string? InputError(string title, decimal amount)
    {
        if (title.Trim().Length == 0) return "نام خدمت را بنویسید.";
        if (amount <= 0m) return "مبلغ خدمت را به تومان بنویسید؛ باید بیشتر از صفر باشد.";
        return null;
    }

    private async Task WriteAsync(bool delete, SessionExtraCharge? row)
    {
        if (!_editable || _busy) return;
        var title = TitleBox.Text.Trim();
        // Deletions skip validation; whatever the boxes hold is passed along, and the row decides
        // what is removed.
        if (!delete)
        {
            var mistake = InputError(title, AmountBox.Amount);
            if (mistake != null)
            {
                SetError(mistake);
                return;
            }
        }
        // Draft changes touch only the list, and nothing is written until SaveDraftAsync.
        if (IsDraft)
        {
            if (delete && row != null)
            {
                _drafts.Remove(row);
            }
            else
            {
                // A new draft row is appended, while an existing one is edited in place, so no
                // lookup is needed.
                if (row == null)
                {
                    row = new SessionExtraCharge();
                    _drafts.Add(row);
                }
                row.Title = title;
                row.Amount = AmountBox.Amount;
            }
            CloseEditor();
            Present(_drafts, _editable);
            Changed?.Invoke(this, System.EventArgs.Empty);
            return;
        }
        // A bound panel without a service does nothing.
        if (_service == null) return;
        // Disabling the whole control blocks input during the await, and finally restores both
        // flags even on failure.
        _busy = true;
        IsEnabled = false;
        SetError("");
        try
        {
            // Id and Version are null for a new row; for edits and deletions they come from the
            // row that was shown.
            await _service.SaveAsync(_sessionId, title, AmountBox.Amount, row?.Id, row?.Version, delete);
            // The editor closes before the reload, so a reload error lands in the panel's error
            // box.
            CloseEditor();
            await LoadAsync(_sessionId, _editable, _service);
            Changed?.Invoke(this, System.EventArgs.Empty);
        }
        catch (System.Exception ex)
        {
            // After a failed save the editor stays open with its input for another try, and the
            // message goes to whichever box is active.
            SetError(UserFacingError.Safe(ex,
                delete ? "حذف خدمت ناموفق بود؛ دوباره تلاش کنید." : "ثبت خدمت ناموفق بود؛ دوباره تلاش کنید."));
        }
        finally
        {
            _busy = false;
            IsEnabled = true;
        }
    }
}
