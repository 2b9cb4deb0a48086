/*
 * View-model items for an assistant timeline: chat messages with attached files, action cards the
 * user can approve, decline or undo, and support tickets. Each item is built from a server DTO and
 * can be refreshed in place through ApplyDto. A card's action flags are recomputed by
 * RefreshActions from the online state, the busy flag, the server deadlines and two local flags.
 * ApplyDto clears both local flags, so fresh server data overrides them.
 */
using System.Collections.ObjectModel;
using ClinicManager.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ClinicManager.App.ViewModels;

public abstract class AssistantTimelineItem : ObservableObject;

public sealed class AssistantMessageItem : AssistantTimelineItem
{
    public AssistantMessageItem(AssistantMessageEventData data, string timeDisplay)
    {
        Ref = data.Ref;
        Role = data.Role;
        // Role is compared ignoring case, so "User" and "USER" also mark the message as the
        // user's.
        IsUser = string.Equals(data.Role, "user", StringComparison.OrdinalIgnoreCase);
        Text = data.Text ?? string.Empty;
        TimeDisplay = timeDisplay;
        // Null, empty or whitespace file refs are skipped, so HasFiles counts only the refs that
        // were kept.
        if (data.FileRefs is not null)
            foreach (string fileRef in data.FileRefs.Where(x => !string.IsNullOrWhiteSpace(x)))
                Files.Add(new AssistantFileItem(fileRef));
    }

    public string Ref { get; }
    public string Role { get; }
    public bool IsUser { get; }
    public string Text { get; }
    public string TimeDisplay { get; }
    public bool HasFiles => Files.Count > 0;
    public bool HasText => !string.IsNullOrWhiteSpace(Text);
    public ObservableCollection<AssistantFileItem> Files { get; } = [];
}

public sealed partial class AssistantFileItem(string fileRef) : ObservableObject
{
    public string Ref { get; } = fileRef;
    internal bool MetadataLoaded { get; private set; }
    [ObservableProperty]
    private string _name = "فایل پیوست";
    [ObservableProperty]
    private string _sizeDisplay = string.Empty;
    [ObservableProperty]
    private bool _isExpired;
    [ObservableProperty]
    private string _statusText = string.Empty;

    /// <summary>
    /// Keeps the default name when the DTO name is blank and sets a size only when it is positive.
    /// Any status other than exactly "ready" (case-sensitive) marks the file unavailable.
    /// </summary>
    public void ApplyDto(AssistantFileDto dto)
    {
        MetadataLoaded = true;
        if (!string.IsNullOrWhiteSpace(dto.Name)) Name = dto.Name;
        if (dto.Size > 0) SizeDisplay = AssistantViewModel.FormatFileSize(dto.Size);
        if (dto.Status != "ready") MarkUnavailable("فایل برای دریافت در دسترس نیست.");
    }

    /// <summary>
    /// Also sets MetadataLoaded, so the file counts as loaded even when no DTO was applied.
    /// </summary>
    internal void MarkUnavailable(string text)
    {
        MetadataLoaded = true;
        IsExpired = true;
        StatusText = text;
    }
}

public sealed partial class AssistantCardItem : AssistantTimelineItem
{
    /// <summary>
    /// Null when the server value is missing or can't be parsed; the lifted comparison in
    /// RefreshActions then yields false, so the card is treated as expired.
    /// </summary>
    private DateTimeOffset? _expiresAt;
    /// <summary>
    /// Set by AwaitServerUpdate and cleared only by ApplyDto. While it is set, every decision stays
    /// off and RefreshActions leaves StatusLabel alone.
    /// </summary>
    private bool _awaitingUpdate;
    /// <summary>
    /// Set by MarkUndoUnavailable and cleared by ApplyDto; RefreshActions checks it before allowing
    /// undo.
    /// </summary>
    private bool _undoUnavailable;

    public AssistantCardItem(AssistantCardDto dto, bool isOnline)
    {
        // Deadlines are checked against the current UTC time at construction.
        ApplyDto(dto, isOnline, DateTimeOffset.UtcNow);
    }

    internal long LastEventSeq { get; set; }
    public string Ref { get; private set; } = string.Empty;
    public string PayloadHash { get; private set; } = string.Empty;
    public string IdempotencyKey { get; private set; } = string.Empty;
    [ObservableProperty] private string _mirrorStatus = string.Empty;
    [ObservableProperty] private string _title = string.Empty;
    [ObservableProperty] private string _summary = string.Empty;
    [ObservableProperty] private string _status = "pending";
    [ObservableProperty] private string _statusLabel = "در انتظار تأیید";
    [ObservableProperty] private string? _undoUntil;
    [ObservableProperty] private string? _resultText;
    [ObservableProperty] private bool _hasResultText;
    [ObservableProperty] private bool _canApprove;
    [ObservableProperty] private bool _canDecline;
    [ObservableProperty] private bool _canUndo;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isOnline = true;
    public ObservableCollection<AssistantCardChange> Changes { get; } = [];
    /// <summary>
    /// These computed flags raise no notifications of their own, so ApplyDto, RefreshActions and
    /// AwaitServerUpdate raise them by hand.
    /// </summary>
    public bool ShowPendingActions => Status == "pending";
    public bool ShowUndo => Status == "applied" && CanUndo;
    public bool HasChanges => Changes.Count > 0;

    /// <summary>
    /// Any decision string other than the three known ones is refused.
    /// </summary>
    internal bool Allows(string decision) => decision switch
    {
        "approve" => CanApprove,
        "decline" => CanDecline,
        "undo" => CanUndo,
        _ => false
    };

    internal void AwaitServerUpdate()
    {
        _awaitingUpdate = true;
        StatusLabel = "نیاز به بررسی دوباره";
        // ShowUndo depends on CanUndo but isn't generated, so it is notified explicitly.
        CanApprove = CanDecline = CanUndo = false;
        OnPropertyChanged(nameof(ShowUndo));
    }

    internal void MarkUndoUnavailable()
    {
        _undoUnavailable = true;
        // Appends the notice to any existing result text; otherwise the standalone sentence is
        // used. Undo itself is cut off at the next RefreshActions.
        ResultText = string.IsNullOrWhiteSpace(ResultText)
            ? "این تغییر ثبت شده است و برگرداندن آن دیگر ممکن نیست."
            : ResultText + " برگرداندن این تغییر دیگر ممکن نیست.";
        HasResultText = true;
    }

    public void ApplyDto(AssistantCardDto dto, bool isOnline, DateTimeOffset now)
    {
        Ref = dto.Ref;
        PayloadHash = dto.PayloadHash;
        IdempotencyKey = dto.IdempotencyKey;
        Title = dto.Title;
        Summary = dto.Summary;
        Status = dto.Status;
        UndoUntil = dto.UndoUntil;
        _expiresAt = ParseDeadline(dto.ExpiresAt);
        // Fresh server state clears the local overrides from AwaitServerUpdate and
        // MarkUndoUnavailable.
        _awaitingUpdate = false;
        _undoUnavailable = false;
        ResultText = dto.ResultText;
        HasResultText = !string.IsNullOrWhiteSpace(dto.ResultText);
        IsOnline = isOnline;
        Changes.Clear();
        if (dto.Changes is not null)
            foreach (AssistantCardChange change in dto.Changes) Changes.Add(change);
        // Unrecognised statuses get the generic unknown label.
        StatusLabel = Status switch
        {
            "pending" => "در انتظار تأیید",
            "applied" => "اعمال شد",
            "declined" => "لغو شد",
            "expired" => "منقضی شد",
            "stale" => "نیاز به بررسی دوباره",
            "undone" => "برگردانده شد",
            _ => "وضعیت نامشخص"
        };
        // For a pending card this may replace the label just set with the expired label.
        RefreshActions(isOnline, now);
        OnPropertyChanged(nameof(HasChanges));
        OnPropertyChanged(nameof(ShowPendingActions));
    }

    internal void RefreshActions(bool isOnline, DateTimeOffset now)
    {
        IsOnline = isOnline;
        // For example, with expiry 10:00 and now 10:01 this is false: the label switches to the
        // deadline-passed text and approve and decline turn off.
        var isNotExpired = _expiresAt > now;
        if (!_awaitingUpdate && Status == "pending")
            StatusLabel = isNotExpired ? "در انتظار تأیید" : "مهلت تصمیم به پایان رسیده است";
        // Every decision needs a connection, no request in flight, no pending server update, and a
        // non-blank idempotency key and payload hash.
        var decisionAvailable = isOnline && !IsBusy && !_awaitingUpdate &&
                                !string.IsNullOrWhiteSpace(IdempotencyKey) &&
                                !string.IsNullOrWhiteSpace(PayloadHash);
        CanApprove = CanDecline = decisionAvailable && Status == "pending" && isNotExpired;
        // Undo needs a parseable UndoUntil later than now; a missing or malformed value disables
        // it.
        var canUndo = decisionAvailable && !_undoUnavailable && Status == "applied" &&
                      ParseDeadline(UndoUntil) is { } undoDeadline && undoDeadline > now;
        // Returning early skips a redundant ShowUndo notification when nothing changed.
        if (CanUndo == canUndo) return;
        CanUndo = canUndo;
        OnPropertyChanged(nameof(ShowUndo));
    }

    /// <summary>
    /// Parses with the invariant culture and treats strings without an offset as UTC; null or
    /// unparsable input gives null.
    /// </summary>
    private static DateTimeOffset? ParseDeadline(string? value)
        => DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var result) ? result : null;
}

public sealed partial class AssistantTicketItem : AssistantTimelineItem
{
    public AssistantTicketItem(AssistantTicketDto dto) { ApplyDto(dto); }
    internal long LastEventSeq { get; set; }
    public string Ref { get; private set; } = string.Empty;
    [ObservableProperty] private string _status = "open";
    [ObservableProperty] private string _statusLabel = "در دست بررسی";
    [ObservableProperty] private string _issue = string.Empty;
    [ObservableProperty] private string _issueLabel = string.Empty;
    [ObservableProperty] private string? _reply;
    [ObservableProperty] private bool _hasReply;
    [ObservableProperty] private bool _isRefreshing;

    /// <summary>
    /// Unknown status or issue codes fall back to generic labels, and HasReply is true only for a
    /// non-blank reply.
    /// </summary>
    public void ApplyDto(AssistantTicketDto dto)
    {
        Ref = dto.Ref;
        Status = dto.Status;
        Issue = dto.Issue;
        Reply = dto.Reply;
        HasReply = !string.IsNullOrWhiteSpace(dto.Reply);
        StatusLabel = dto.Status switch { "open" => "در دست بررسی", "resolved" => "برطرف شد", _ => "وضعیت نامشخص" };
        IssueLabel = dto.Issue switch { "sync" => "همگام‌سازی", "finance" => "مالی", "sessions" => "جلسات", _ => "موضوع دیگر" };
    }
}
