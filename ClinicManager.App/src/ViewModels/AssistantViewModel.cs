/*
 * View model for a chat-style assistant panel. It loads capabilities and conversation history from
 * IClinicAssistantService, keeps per-conversation state, and builds each conversation's timeline
 * by polling a sequence-numbered event stream. It also sends messages with reusable client ids,
 * uploads attachments, and tracks approve, decline and undo decisions on cards, probing the server
 * when an outcome is unknown. InitializeAsync starts a 500 ms dispatcher timer whose ticks refresh
 * offline state, history, events and uncertain decisions. Async work captures the active
 * ConversationScope and rechecks it after each await, so results for a conversation switched away
 * from, or arriving after revocation or disposal, are dropped.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.Json;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Help;
using ClinicManager.Core.Models;
using ClinicManager.Core.Time;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows.Threading;

namespace ClinicManager.App.ViewModels;
public sealed partial class AssistantViewModel: ObservableObject, IDisposable
{
 private readonly IClinicAssistantService _service; private readonly Dispatcher? _dispatcher; private readonly DispatcherTimer? _timer; private readonly TimeProvider _clock; private readonly AssistantSessionIdentity _identity;
 /// <summary>
 /// Per-conversation data cached in _states by Ref, so it survives switching away. Cursor is the
 /// highest event Seq applied. Run is the active run ref. RetryBody and RetryId hold the last
 /// serialized send request and its client message id. TerminalRuns lists runs already completed or
 /// failed, so late events cannot reactivate them.
 /// </summary>
 private sealed class ConversationState{ public AssistantConversation? Conversation; public long Cursor; public string? Run,RetryBody,RetryId; public bool Typing; public string Draft=""; public readonly List<AssistantTimelineItem> Timeline=new(); public readonly List<AssistantPendingAttachment> Attachments=new(); public readonly HashSet<string> TerminalRuns=new(StringComparer.Ordinal); public string Progress=""; }
 /// <summary>
 /// One scope exists per activation. Its token is linked to _lifetime, so both switching
 /// conversations and revocation cancel it. Creation lets a concurrent send and upload share one
 /// create call. The Fetching, Sending and Uploading flags belong to this activation only.
 /// </summary>
 private sealed class ConversationScope{ public readonly ConversationState State; public readonly CancellationTokenSource Cancellation; public Task<AssistantConversation>? Creation; public bool Fetching,Sending,Uploading; public ConversationScope(ConversationState state,CancellationToken lifetime){State=state;Cancellation=CancellationTokenSource.CreateLinkedTokenSource(lifetime);} public CancellationToken Token=>Cancellation.Token; }
 /// <summary>
 /// One in-flight card decision, keyed by card Ref in _cardDecisions. FirstEvent and Cursor start
 /// at the larger of the conversation cursor and the card's LastEventSeq, so only later card events
 /// count as its outcome. Result is the status expected back: approve gives applied, undo gives
 /// undone, and any other action gives declined.
 /// </summary>
 private sealed class CardDecision{public readonly ConversationState Origin; public readonly AssistantCardItem Item; public readonly string Action,Key,Hash; public readonly long FirstEvent; public DateTimeOffset? FirstReachedAt; public bool LastProbeReached; public long Cursor; public int Probes; public bool Probing,Uncertain; public DateTimeOffset NextProbe; public CardDecision(ConversationState o,AssistantCardItem item,string a,DateTimeOffset now){Origin=o;Item=item;Action=a;FirstEvent=Math.Max(o.Cursor,item.LastEventSeq);Key=item.IdempotencyKey;Hash=item.PayloadHash;Cursor=Math.Max(o.Cursor,item.LastEventSeq);NextProbe=now;} public string Result=>Action=="approve"?"applied":Action=="undo"?"undone":"declined"; }
 /// <summary>
 /// _scope always points at the active scope and is replaced only by Activate. _refreshing stops a
 /// history refresh and a load-more from overlapping.
 /// </summary>
 private readonly CancellationTokenSource _lifetime=new(); private ConversationScope _scope; private bool _disposed,_revoked,_started,_refreshing;
 private readonly Dictionary<string,ConversationState> _states=new(StringComparer.Ordinal);
 private readonly Dictionary<string,CardDecision> _cardDecisions=new(StringComparer.Ordinal);
 /// <summary>
 /// Cards whose change the server applied, mapped to the Stopwatch timestamp when that was seen.
 /// They wait here until CompleteMirrorRefresh sees a pull that started later.
 /// </summary>
 private readonly Dictionary<AssistantCardItem,long> _pendingMirrorPulls=[];
 /// <summary>
 /// Counts how often a card's mirror pull was deferred. At MirrorHeldPullLimit the card stops
 /// waiting and shows the held-items notice.
 /// </summary>
 private readonly Dictionary<AssistantCardItem,int> _mirrorHeldPulls=[];private const int MirrorHeldPullLimit=3;
 /// <summary>
 /// _historyHead holds the ref and update-time pairs of the newest history page last seen, used to
 /// detect changes at the top. _contiguousHistoryCount is how many leading Conversations entries
 /// match server order. _nextBefore is the cursor for older pages.
 /// </summary>
 private string? _historyHeadNext; private int _contiguousHistoryCount; private bool _endpointUnavailable; private DateTimeOffset _nextPoll,_nextHistory,_nextLocalSyncSummary; private string? _nextBefore; private(string Ref,string Updated)[] _historyHead=[];
 /// <summary>
 /// Page context attached to outgoing messages. UpdatePageContext sets both fields.
 /// </summary>
 private string? _overridePageKey;private int? _focusedEntityId;
 public event EventHandler<AssistantCardDto>? CardMutationApplied;
 public event EventHandler? TimelineUpdated;
 public event EventHandler? AccessRevoked;
 public ObservableCollection<AssistantConversation> Conversations{get;}=new();
 public ObservableCollection<AssistantTimelineItem> TimelineItems{get;}=new();
 public ObservableCollection<AssistantPendingAttachment> PendingAttachments{get;}=new();
 public IReadOnlyList<string> StarterPrompts{get;}=["مشکل سینک داریم","وضعیت موارد نگه‌داشته چیه؟","نوبت‌های بدون واریزی رو بررسی کن","گزارش مالی این صفحه چطور حساب شده؟"];
 [ObservableProperty] private AssistantConversation? _selectedConversation;
 [ObservableProperty] private AssistantCapabilities _capabilities=new();
 [ObservableProperty] private string _draftText="";
 [ObservableProperty] private bool _isLoading,_isSending,_isTurnActive,_isTyping;
 [ObservableProperty] private string _progressText="";
 [ObservableProperty] private bool _isOffline,_isDisabledByServer;
 private HelpPageKey _currentHelpPage = HelpPageKey.Dashboard;
 [ObservableProperty] private string _localSyncSummary="";
 [ObservableProperty] private string _statusBannerText="";
 [ObservableProperty] private string _errorBannerText="";
 [ObservableProperty] private string _retentionNotice="پیوست‌ها و گزارش‌های این گفتگو مدت محدودی نگهداری و سپس حذف می‌شوند.";
 [ObservableProperty] private string _currentPageBadgeText = "صفحه فعلی: داشبورد";
 [ObservableProperty] private bool _hasEmptyState=true;
 [ObservableProperty] private bool _hasMoreHistory,_canInteract,_canSend,_canAttach;
 public bool ShowProgress=>IsTyping||!string.IsNullOrWhiteSpace(ProgressText); public string ProgressLabel=>string.IsNullOrWhiteSpace(ProgressText)?"دستیار در حال بررسی است…":ProgressText;
 /// <summary>
 /// Saves the draft into the active state on every edit, so switching back restores it.
 /// </summary>
 partial void OnDraftTextChanged(string value)=>_scope.State.Draft=value;
 partial void OnIsTypingChanged(bool value)=>OnPropertyChanged(nameof(ShowProgress));
 partial void OnProgressTextChanged(string value){OnPropertyChanged(nameof(ShowProgress));OnPropertyChanged(nameof(ProgressLabel));}
 /// <summary>
 /// The session identity is captured once, and CheckAuthority later compares against it. The timer
 /// exists only when a dispatcher is given; without one, ticks happen only through
 /// AvailabilityChanged.
 /// </summary>
 public AssistantViewModel(IClinicAssistantService service,Dispatcher? dispatcher=null,TimeProvider? clock=null){_service=service??throw new ArgumentNullException(nameof(service));_dispatcher=dispatcher;_clock=clock??TimeProvider.System;_identity=_service.GetSessionIdentity();_scope=new(new ConversationState(),_lifetime.Token);TimelineItems.CollectionChanged+=(_,_)=>HasEmptyState=TimelineItems.Count==0;_service.AvailabilityChanged+=OnAvailabilityChanged;if(dispatcher is not null){_timer=new(DispatcherPriority.Background,dispatcher){Interval=TimeSpan.FromMilliseconds(500)};_timer.Tick+=(_,_)=>_=TickAsync();}}
 private void VerifyAccess()=>_dispatcher?.VerifyAccess();
 public void UpdatePageContext(HelpPageKey pageKey, string pageTitle, int? entityId = null, string? overridePage = null)
 {
     VerifyAccess();
     _currentHelpPage = pageKey;
     _overridePageKey = overridePage;
     // The entity id is kept only when positive and the mapped page is sessions, payments or
     // appointments. A null or 0 id, or a dashboard page, gives null.
     _focusedEntityId = (entityId > 0 && AssistantPageMapper.Map(pageKey, overridePage) is "sessions" or "payments" or "appointments") ? entityId : null;
     
     // Update badge text in Persian
     var title = string.IsNullOrWhiteSpace(pageTitle) ? pageKey.ToString() : pageTitle.Trim();
     CurrentPageBadgeText = $"صفحه فعلی: {title}";
 }
 /// <summary>
 /// Returns false after disposal or revocation. Otherwise it requires the user to still be eligible
 /// and the session identity to equal the captured one. Any mismatch revokes and clears all state,
 /// which is why this runs after awaits.
 /// </summary>
 private bool CheckAuthority(){if(_disposed||_revoked)return false;if(_service.IsUserEligible()&&Equals(_identity,_service.GetSessionIdentity()))return true;Revoke("دسترسی شما به دستیار کلینیک پایان یافته است.");return false;}
 /// <summary>
 /// True only while the scope is still the active one, not cancelled, and authority still holds.
 /// </summary>
 private bool IsCurrent(ConversationScope scope)=>ReferenceEquals(scope,_scope)&&!_disposed&&!_revoked&&!scope.Cancellation.IsCancellationRequested&&CheckAuthority();
 public void RefreshOfflineState()
 {
  VerifyAccess();
  if(!CheckAuthority())return; bool offline=!_service.IsOnline();var now=_clock.GetUtcNow();
  // The local sync summary is fetched on entering offline mode, then at most every 5 seconds while
  // offline.
  if(offline&&(!IsOffline||now>=_nextLocalSyncSummary)){LocalSyncSummary=_service.GetLocalSyncSummaryText();_nextLocalSyncSummary=now.AddSeconds(5);}
  IsOffline=offline;UpdateAvailability();
 }
 private void OnAvailabilityChanged(object? sender,EventArgs args)
 {
  // The event may be raised off the UI thread, so it is marshalled to the dispatcher and forces an
  // immediate refresh.
  if(_dispatcher is not null&&!_dispatcher.CheckAccess())_=_dispatcher.InvokeAsync(()=>TickAsync(true));
  else _=TickAsync(true);
 }
 private void UpdateAvailability()
 {
  CanInteract=!_disposed&&!_revoked&&!IsOffline&&!_endpointUnavailable&&Capabilities.Enabled;
  // Sending is allowed with no active run, or when a failed send left a retry id. SendMessageAsync
  // then permits only an identical resend while a run is active.
  CanSend=CanInteract&&!_scope.Sending&&!_scope.Uploading&&(_scope.State.Run is null||_scope.State.RetryId is not null);
  // Attaching needs uploads enabled, no send in progress and no active run.
  CanAttach=CanInteract&&Capabilities.UploadsEnabled&&!_scope.Sending&&_scope.State.Run is null;
  foreach(var card in TimelineItems.OfType<AssistantCardItem>())card.RefreshActions(CanInteract,_clock.GetUtcNow());
  StatusBannerText=IsOffline?"دستیار آفلاین است. پس از اتصال، گفتگو از همان‌جا ادامه پیدا می‌کند.":IsDisabledByServer?"دستیار کلینیک در حال حاضر روی سرور غیرفعال است.":_endpointUnavailable?"ارتباط با سرور دستیار قطع شد. گفتگو پس از اتصال دوباره تازه می‌شود.":"";
 }
 /// <summary>
 /// Rechecks offline state first. When interaction is blocked, it sets an offline or unavailable
 /// banner, but not after revocation or disposal.
 /// </summary>
 private bool RequireInteraction(){RefreshOfflineState();if(CanInteract)return true;
  if(!_revoked&&!_disposed)ErrorBannerText=IsOffline?"در حالت آفلاین این کار در دستیار امکان‌پذیر نیست.":"دستیار در دسترس نیست. کمی بعد، تازه‌سازی را بزنید.";
  return false;
 }
 /// <summary>
 /// Runs at most once per instance, starting the timer and doing a manual refresh.
 /// </summary>
 [RelayCommand] public async Task InitializeAsync(){VerifyAccess();if(_disposed||_started)return;_started=true;_timer?.Start();await RefreshAsync();}
 [RelayCommand] public Task RefreshAsync()=>RefreshCoreAsync(true);
 /// <summary>
 /// Ticks do nothing before initialization. History reloads when forced, when the previous tick was
 /// offline (just reconnected) or when _nextHistory has passed. Events are read only when _nextPoll
 /// has passed; uncertain decisions are checked on every tick.
 /// </summary>
 private async Task TickAsync(bool refreshNow=false){VerifyAccess();if(!_started||!CheckAuthority())return;var offline=IsOffline;RefreshOfflineState();if(IsOffline)return;var now=_clock.GetUtcNow();if(refreshNow||offline||now>=_nextHistory)await RefreshCoreAsync(false);var scope=_scope;if(IsCurrent(scope)&&Capabilities.Enabled&&now>=_nextPoll)await ReadEventsAsync(scope);await ReconcileUncertainDecisionsAsync();}      
 /// <summary>
 /// A manual refresh also clears the banner, reads events and forces probing of uncertain
 /// decisions. The finally block schedules the next history load 5 s later if the endpoint is
 /// unavailable, otherwise 15 s.
 /// </summary>
 private async Task RefreshCoreAsync(bool manual)
 {VerifyAccess();if(_refreshing||!CheckAuthority())return;RefreshOfflineState();if(IsOffline)return;_refreshing=true;IsLoading=true;if(manual)ErrorBannerText="";
  try
  {
   // A successful capabilities call clears _endpointUnavailable before availability is recomputed.
   var caps=await _service.GetCapabilitiesAsync(_lifetime.Token);if(!CheckAuthority())return;Capabilities=caps;IsDisabledByServer=!caps.Enabled;RetentionNotice=string.IsNullOrWhiteSpace(caps.RetentionNotice)?"پیوست‌ها و گزارش‌های این گفتگو مدت محدودی نگهداری و سپس حذف می‌شوند.":caps.RetentionNotice;_endpointUnavailable=false;UpdateAvailability();
   if(!caps.Enabled)return;await LoadHistoryAsync(null);var scope=_scope;if(IsCurrent(scope)&&manual)await ReadEventsAsync(scope);
   if(manual)await ReconcileUncertainDecisionsAsync(true);
  }
  catch(Exception ex){if(CheckAuthority())ReportError(ex);}
  finally{_refreshing=false;if(!_disposed&&!_revoked){IsLoading=false;_nextHistory=_clock.GetUtcNow().AddSeconds(_endpointUnavailable?5:15);}}
 }
 /// <summary>
 /// Pages into older history using the cursor from the previous load. It shares _refreshing with
 /// RefreshCoreAsync.
 /// </summary>
 [RelayCommand] public async Task LoadMoreHistoryAsync(){if(_refreshing||!RequireInteraction()||_nextBefore is null)return;_refreshing=true;try{await LoadHistoryAsync(_nextBefore);}catch(Exception ex){if(CheckAuthority())ReportError(ex);}finally{_refreshing=false;}}
 private async Task LoadHistoryAsync(string? before)
 {var page=await _service.GetConversationsAsync(20,before,_lifetime.Token);if(!CheckAuthority())return;var items=(page.Items??[]).Where(item=>!string.IsNullOrWhiteSpace(item.Ref)).ToArray();
  // For the head page, a change in its ref and update-time pairs or in its next cursor resets the
  // contiguous count and paging cursor. An older page is placed after the contiguous prefix. If
  // the server returns the same cursor that was requested, paging stops. The first conversation is
  // auto-selected only when nothing is selected and no draft, send, upload or creation is in
  // progress.
  if(before is null){var head=items.Select(item=>(item.Ref,item.UpdatedAt)).ToArray();if(!_historyHead.SequenceEqual(head)||_historyHeadNext!=page.NextBefore){_historyHead=head;_historyHeadNext=_nextBefore=page.NextBefore;_contiguousHistoryCount=0;}_contiguousHistoryCount=Math.Max(_contiguousHistoryCount,PlaceHistoryPage(items,0));}
  else{_contiguousHistoryCount=PlaceHistoryPage(items,_contiguousHistoryCount);_nextBefore=page.NextBefore==before?null:page.NextBefore;}HasMoreHistory=!string.IsNullOrWhiteSpace(_nextBefore);if(SelectedConversation is null&&_scope.Creation is null&&!_scope.Sending&&!_scope.Uploading&&string.IsNullOrEmpty(DraftText)&&Conversations.Count>0)await SelectConversationAsync(Conversations[0]);}
 /// <summary>
 /// Inserts unknown conversations at index and updates known ones in place. A known entry is moved
 /// up to index only if it sits at or after it. Returns the index after the last placed item.
 /// Example: [A,B,C] with page [C,D] from 0: C moves to 0 giving [C,A,B] and index 1, then D is
 /// inserted giving [C,D,A,B], returning 2.
 /// </summary>
 private int PlaceHistoryPage(IEnumerable<AssistantConversation> items,int index){foreach(var item in items){var current=Conversations.FirstOrDefault(c=>c.Ref==item.Ref);if(current is null)Conversations.Insert(index++,item);else{var oldIndex=Conversations.IndexOf(current);current.UpdatedAt=item.UpdatedAt;current.Title=item.Title;if(oldIndex>=index){if(oldIndex!=index)Conversations.Move(oldIndex,index);index++;}}}return index;}
 [RelayCommand] public async Task StartNewConversationAsync(){if(!RequireInteraction()||_scope.Creation is { IsCompleted: false })return;ErrorBannerText="";
  // A fresh state is activated only if the current one already has a conversation. An empty draft
  // state is reused.
  if(_scope.State.Conversation is not null)Activate(new ConversationState());var scope=_scope;
  try{await EnsureConversationAsync(scope);}catch(Exception ex){if(IsCurrent(scope))ReportError(ex);}
 }
 public async Task SelectConversationAsync(AssistantConversation conversation)
 {VerifyAccess();if(!CheckAuthority()||conversation is null||_scope.State.Conversation?.Ref==conversation.Ref)return;
  // States are cached per Ref, so cursor, timeline, draft and attachments persist across
  // selections.
  if(!_states.TryGetValue(conversation.Ref,out var state)){state=new(){Conversation=conversation};_states.Add(conversation.Ref,state);}Activate(state);
  var scope=_scope;if(!IsOffline&&Capabilities.Enabled)await ReadEventsAsync(scope);
  // Metadata for files not yet loaded is fetched without awaiting.
  if(IsCurrent(scope))foreach(var file in TimelineItems.OfType<AssistantMessageItem>().SelectMany(m=>m.Files).Where(f=>!f.MetadataLoaded))_=EnrichFileAsync(scope,file);
 }
 private void Activate(ConversationState state)
 {
  // Cancelling and disposing the old scope stops in-flight work for the previous conversation.
  // Attachments still uploading are dropped from the old state, and ticket refresh flags are
  // reset. _nextPoll is set to now so the next tick polls the new conversation.
  var old=_scope;old.Cancellation.Cancel();old.Cancellation.Dispose();old.State.Attachments.RemoveAll(a=>a.IsUploading);foreach(var ticket in old.State.Timeline.OfType<AssistantTicketItem>())ticket.IsRefreshing=false;_scope=new(state,_lifetime.Token);SelectedConversation=state.Conversation;DraftText=state.Draft;TimelineItems.Clear();foreach(var item in state.Timeline)TimelineItems.Add(item);PendingAttachments.Clear();foreach(var attachment in state.Attachments)PendingAttachments.Add(attachment);ErrorBannerText="";_nextPoll=_clock.GetUtcNow();UpdateTurn();TimelineUpdated?.Invoke(this,EventArgs.Empty);
 }
 /// <summary>
 /// Returns the existing conversation, or starts or joins the single creation task stored in
 /// scope.Creation.
 /// </summary>
 private async Task<AssistantConversation> EnsureConversationAsync(ConversationScope scope)
 {var existing=scope.State.Conversation;if(existing is not null)return existing;var request=scope.Creation??=_service.CreateConversationAsync(scope.Token);
  // If the scope stopped being current, this throws OperationCanceledException, which ReportError
  // ignores. If another caller already assigned a conversation, that one wins. The new
  // conversation goes to the top and extends the contiguous prefix by one. The finally clears
  // Creation only if it still holds this request, so a failed creation can be retried.
  try{var created=await request;if(!IsCurrent(scope))throw new OperationCanceledException();if(scope.State.Conversation is not null)return scope.State.Conversation;if(string.IsNullOrWhiteSpace(created.Ref))throw new AssistantApiException("سرور شناسه گفتگو را برنگرداند.");scope.State.Conversation=created;_states[created.Ref]=scope.State;Conversations.Insert(0,created);_contiguousHistoryCount++;SelectedConversation=created;return created;}
  finally{if(IsCurrent(scope)&&ReferenceEquals(scope.Creation,request))scope.Creation=null;}
 }
 [RelayCommand] public void UseStarterPrompt(string? prompt){VerifyAccess();if(CheckAuthority()&&!string.IsNullOrWhiteSpace(prompt))DraftText=prompt;}
 /// <summary>
 /// Paths are processed one at a time. A pending entry appears with IsUploading before its upload
 /// starts, and an upload first creates the conversation if needed. Each file's error is captured
 /// from the banner that ReportError just set; the finally joins all of them and removes entries
 /// still marked uploading.
 /// </summary>
 public Task AttachFileAsync(string filePath)=>AttachFilesAsync([filePath]);public async Task AttachFilesAsync(IEnumerable<string> paths){VerifyAccess();if(!RequireInteraction()||!CanAttach||_scope.Uploading)return;var scope=_scope;var token=scope.Token;var errors=new List<string>();scope.Uploading=true;UpdateAvailability();
  try{foreach(var path in paths){if(!IsCurrent(scope))return;if(!CanAttach){errors.Add("ارسال فایل در حال حاضر در دسترس نیست.");break;}AssistantPendingAttachment? pending=null;
   // Validation counts attachments already on the state, so per-conversation limits include
   // earlier files.
   try{var validation=_service.ValidateAttachment(path,scope.State.Attachments.Count,Capabilities);if(!validation.IsValid)throw new AssistantApiException(validation.ErrorMessage??"فایل انتخاب شده معتبر نیست.");
    pending=new AssistantPendingAttachment{FileName=Path.GetFileName(path),SizeDisplay=FormatFileSize(new FileInfo(path).Length),IsUploading=true};scope.State.Attachments.Add(pending);PendingAttachments.Add(pending);
    var conversation=await EnsureConversationAsync(scope);if(!IsCurrent(scope)||!CanAttach)return;
    var file=await _service.UploadFileAsync(conversation.Ref,path,Capabilities,token);if(!IsCurrent(scope))return;
    // The server must report status "ready" and a ref. Clearing pending afterwards keeps the catch
    // from removing a successful attachment.
    if(file.Status!="ready"||string.IsNullOrWhiteSpace(file.Ref))throw new AssistantApiException("فایل «"+pending.FileName+"» توسط سرور پذیرفته نشد.");pending.FileRef=file.Ref;pending.SizeDisplay=FormatFileSize(file.Size);pending.IsUploading=false;pending=null;
   }catch(Exception ex){if(!IsCurrent(scope))return;if(pending is not null)RemovePendingAttachment(pending);ReportError(ex is UnauthorizedAccessException unauthorized?new IOException("فایل قابل خواندن نیست.",unauthorized):ex);if(!IsCurrent(scope))return;errors.Add(Path.GetFileName(path)+" — "+ErrorBannerText);}}
  }finally{if(IsCurrent(scope)){foreach(var a in PendingAttachments.Where(a=>a.IsUploading).ToArray())RemovePendingAttachment(a);scope.Uploading=false;ErrorBannerText=string.Join(Environment.NewLine,errors);UpdateAvailability();}}
 }
 /// <summary>
 /// Removal is blocked during a send because the send uses the attachment refs.
 /// </summary>
 [RelayCommand] public void RemovePendingAttachment(AssistantPendingAttachment? attachment){VerifyAccess();if(attachment is null||_scope.Sending||!CheckAuthority())return;_scope.State.Attachments.Remove(attachment);PendingAttachments.Remove(attachment);}
 /// <summary>
 /// The 4000 limit counts Unicode scalar values of the trimmed text, not UTF-16 chars. Only
 /// attachments that finished uploading (with a FileRef) are sent, and text-less, file-less input
 /// does nothing.
 /// </summary>
 [RelayCommand] public async Task SendMessageAsync(){if(!RequireInteraction()||!CanSend)return;var scope=_scope;var token=scope.Token;var text=DraftText;var body=text.Trim();if(body.EnumerateRunes().Count()>4000){ErrorBannerText="متن پیام نباید بیشتر از ۴۰۰۰ نویسه باشد.";return;}var refs=scope.State.Attachments.Select(a=>a.FileRef).OfType<string>().ToList();if(body.Length==0&&refs.Count==0)return;
  // Serialized before ClientMessageId is set, so the retry body compares only text, page context
  // and file refs.
  var request=new AssistantSendMessageRequest{Text=body,PageContext=new AssistantPageContext{Platform="windows",Page=AssistantPageMapper.Map(_currentHelpPage,_overridePageKey),EntityId=_focusedEntityId},FileRefs=refs.Count==0?null:refs};var serialized=JsonSerializer.Serialize(request);
  // While a run is active, only an exact resend of the failed body is accepted.
  if(scope.State.Run is not null&&serialized!=scope.State.RetryBody){ErrorBannerText="ابتدا منتظر پاسخ پیام قبلی بمانید.";return;}
  // A new client id is made only when the body changed. Example: sending the same text on the same
  // page after a network failure reuses the id, so the server can deduplicate it.
  if(scope.State.RetryId is null||!string.Equals(serialized,scope.State.RetryBody,StringComparison.Ordinal)){scope.State.RetryBody=serialized;scope.State.RetryId=Guid.NewGuid().ToString("D");}
  request.ClientMessageId=scope.State.RetryId;ErrorBannerText="";scope.Sending=true;UpdateTurn();
  // The response needs a run ref and one of four statuses. Not found, conflict or unprocessable
  // errors clear the retry pair, so the next send gets a new id.
  try{var conversation=await EnsureConversationAsync(scope);if(!IsCurrent(scope)||!CanInteract)return;var response=await _service.SendMessageAsync(conversation.Ref,request,token);if(!IsCurrent(scope))return;if(string.IsNullOrWhiteSpace(response.RunRef)||response.Status is not("queued" or "running" or "completed" or "failed"))throw new AssistantApiException("وضعیت پیام در پاسخ سرور معتبر نیست.");
   // The draft is cleared only if the user did not edit it during the send. The run becomes active
   // only for queued or running statuses and when it is not already terminal from earlier events.
   if(DraftText==text)DraftText="";scope.State.Attachments.Clear();PendingAttachments.Clear();scope.State.RetryBody=scope.State.RetryId=null;if(response.Status is "queued" or "running"&&!scope.State.TerminalRuns.Contains(response.RunRef)){scope.State.Run=response.RunRef;scope.State.Typing=true;}
  }catch(Exception ex){if(IsCurrent(scope)){if(ex is AssistantApiException { StatusCode: HttpStatusCode.NotFound or HttpStatusCode.Conflict or HttpStatusCode.UnprocessableEntity })scope.State.RetryBody=scope.State.RetryId=null;ReportError(ex);}}
  finally{if(IsCurrent(scope)){scope.Sending=false;_nextPoll=_clock.GetUtcNow();UpdateTurn();}}
  // Reads events at once to pick up the reply without waiting for the timer.
  if(IsCurrent(scope)&&!IsOffline&&!_endpointUnavailable)await ReadEventsAsync(scope);
 }
 /// <summary>
 /// Copies the active scope's state into bound properties. Typing also shows while a send is in
 /// progress.
 /// </summary>
 private void UpdateTurn(){IsSending=_scope.Sending;IsTurnActive=_scope.State.Run is not null;IsTyping=IsSending||_scope.State.Typing;ProgressText=_scope.State.Progress;UpdateAvailability();}
 [RelayCommand] public Task ApproveCardAsync(AssistantCardItem? card)=>DecideCardAsync(card,"approve");
 [RelayCommand] public Task DeclineCardAsync(AssistantCardItem? card)=>DecideCardAsync(card,"decline");
 [RelayCommand] public Task UndoCardAsync(AssistantCardItem? card)=>DecideCardAsync(card,"undo");
 /// <summary>
 /// Only one decision per card Ref may be in flight. The card must be in the current timeline and
 /// allow the action. eventSeq records the card's version to detect events arriving during the
 /// call.
 /// </summary>
 private async Task DecideCardAsync(AssistantCardItem? card,string decision)
 {if(!RequireInteraction()||card is null||!TimelineItems.Contains(card)||!card.Allows(decision))return;var scope=_scope;if(scope.State.Conversation is null||_cardDecisions.ContainsKey(card.Ref))return;var pending=new CardDecision(scope.State,card,decision,_clock.GetUtcNow());_cardDecisions.Add(card.Ref,pending);ErrorBannerText="";card.IsBusy=true;card.RefreshActions(CanInteract,_clock.GetUtcNow());var eventSeq=card.LastEventSeq;
  // The reply must match the card ref, idempotency key and payload hash. It is applied only if no
  // newer event updated the card meanwhile.
  try{var dto=await _service.DecideCardAsync(card.Ref,decision,pending.Key,pending.Hash,_lifetime.Token);if(!CheckAuthority()||!IsPending(pending))return;if(card.Ref!=dto.Ref||dto.IdempotencyKey!=pending.Key||dto.PayloadHash!=pending.Hash)throw new AssistantApiException("پاسخ سرور به تصمیم دیگری مربوط است.");if(card.LastEventSeq==eventSeq)card.ApplyDto(dto,CanInteract,_clock.GetUtcNow());ReconcileCardDecision(pending,dto);FinishDecision(pending);}
  catch(Exception ex){if(!CheckAuthority()||!IsPending(pending))return;if(ReferenceEquals(scope.State,_scope.State)||ex is AssistantApiException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden })ReportError(ex);if(!CheckAuthority())return;
   // On not found or conflict, this re-reads events if the conversation is still active, or probes
   // if not. Then an undo on an applied card marks undo unavailable, or an unchanged card waits
   // for a server update. Bad request, unprocessable and too-many-requests just finish. Any other
   // failure leaves the outcome unknown, so the decision is marked uncertain and probed.
   if(ex is AssistantApiException { StatusCode: HttpStatusCode.NotFound or HttpStatusCode.Conflict }){if(ReferenceEquals(scope,_scope))await ReadEventsAsync(scope);else await ProbeDecisionAsync(pending);if(!IsPending(pending))return;if(decision=="undo"&&card.Status=="applied")card.MarkUndoUnavailable();else if(eventSeq==card.LastEventSeq)card.AwaitServerUpdate();FinishDecision(pending);}
   else if(ex is AssistantApiException { StatusCode: HttpStatusCode.BadRequest or HttpStatusCode.UnprocessableEntity or HttpStatusCode.TooManyRequests })FinishDecision(pending);
   else {pending.Uncertain=true;card.MirrorStatus="در حال بررسی نتیجه تصمیم روی سرور…";await ProbeDecisionAsync(pending);}
  }
 }
 /// <summary>
 /// Uncertain decisions are probed when forced or when NextProbe is due, 4 s after the last probe.
 /// A decision is exhausted after 2 minutes since the first successful probe, or after 10
 /// successful probes. One still pending after a successful exhausted probe is released so the user
 /// can retry.
 /// </summary>
 private async Task ReconcileUncertainDecisionsAsync(bool force=false)
 {if(IsOffline||!Capabilities.Enabled||!CheckAuthority())return;foreach(var pending in _cardDecisions.Values.Where(d=>d.Uncertain).ToArray()){var now=_clock.GetUtcNow();var exhausted=pending.FirstReachedAt is { } first&&(now-first>=TimeSpan.FromMinutes(2)||pending.Probes>=10);if(force||exhausted||pending.NextProbe<=now){pending.LastProbeReached=false;await ProbeDecisionAsync(pending);if(exhausted&&IsPending(pending)&&pending.LastProbeReached)ReleaseUnrecordedDecision(pending);}}}
 /// <summary>
 /// Releases the card without changing its status, showing that the decision was not recorded.
 /// </summary>
 private void ReleaseUnrecordedDecision(CardDecision pending){_cardDecisions.Remove(pending.Item.Ref);pending.Item.MirrorStatus="تصمیم شما روی سرور ثبت نشد؛ می‌توانید دوباره تلاش کنید.";pending.Item.IsBusy=false;pending.Item.RefreshActions(CanInteract,_clock.GetUtcNow());}
 private async Task ProbeDecisionAsync(CardDecision pending)
 {if(pending.Probing||IsOffline||!Capabilities.Enabled||!IsPending(pending))return;pending.Probing=true;
  // Reads up to 4 pages of 50 events from the decision's origin conversation. It uses the
  // decision's own cursor, independent of the active scope. Only card events for this card are
  // applied, stopping when no pages remain or the cursor stalls. A probe counts as reached only if
  // it completes with the decision still pending. Only authorization errors are reported.
  try{for(var round=0;round<4&&IsPending(pending);round++){var before=pending.Cursor;var page=await _service.GetEventsAsync(pending.Origin.Conversation!.Ref,before,50,_lifetime.Token);if(!CheckAuthority()||!IsPending(pending))return;foreach(var ev in (page.Items??[]).Where(e=>e.Seq>before&&e.Type=="card").OrderBy(e=>e.Seq)){var dto=DeserializeEvent<AssistantCardDto>(ev.Data);if(dto is not null&&dto.Ref==pending.Item.Ref)ApplyCardSnapshot(pending.Item,dto,ev.Seq,pending.Origin);if(!IsPending(pending))return;}pending.Cursor=Math.Max(before,page.NextAfter);if(!page.HasMore||pending.Cursor<=before)break;}if(IsPending(pending))RecordReached(pending);}catch(Exception ex){if(CheckAuthority()&&ex is AssistantApiException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden })ReportError(ex);}finally{pending.Probing=false;pending.NextProbe=_clock.GetUtcNow().AddSeconds(4);}}
 private void RecordReached(CardDecision pending){pending.FirstReachedAt??=_clock.GetUtcNow();pending.LastProbeReached=true;pending.Probes++;}
 private bool IsPending(CardDecision pending)=>ReferenceEquals(_cardDecisions.GetValueOrDefault(pending.Item.Ref),pending);
 /// <summary>
 /// Events not newer than the card's LastEventSeq are ignored. A pending decision is reconciled
 /// only if it came from the same conversation state and the event is later than when the decision
 /// began.
 /// </summary>
 private void ApplyCardSnapshot(AssistantCardItem item,AssistantCardDto dto,long seq,ConversationState origin){if(seq<=item.LastEventSeq)return;item.LastEventSeq=seq;item.ApplyDto(dto,CanInteract,_clock.GetUtcNow());if(_cardDecisions.TryGetValue(dto.Ref,out var pending)&&ReferenceEquals(pending.Origin,origin)&&seq>pending.FirstEvent)ReconcileCardDecision(pending,dto);}
 /// <summary>
 /// Key and hash must match. Reaching the expected status finishes the decision, and for approve or
 /// undo it also marks the card as waiting for Windows sync, stamps the time and raises
 /// CardMutationApplied. Declined, expired, stale or undone statuses otherwise just finish it.
 /// </summary>
 private void ReconcileCardDecision(CardDecision pending,AssistantCardDto dto)
 {if(!IsPending(pending)||dto.IdempotencyKey!=pending.Key||dto.PayloadHash!=pending.Hash)return;if(dto.Status==pending.Result){FinishDecision(pending);if(pending.Action=="decline")return;pending.Item.MirrorStatus="تغییر روی سرور ثبت شد؛ ویندوز منتظر همگام‌سازی است.";_pendingMirrorPulls[pending.Item]=Stopwatch.GetTimestamp();CardMutationApplied?.Invoke(this,dto);}else if(dto.Status is "declined" or "expired" or "stale" or "undone")FinishDecision(pending);}
 private void FinishDecision(CardDecision pending)
 {
  // Mirror status is kept while a mirror pull is still pending for the card.
  if(!IsPending(pending))return;_cardDecisions.Remove(pending.Item.Ref);if(!_pendingMirrorPulls.ContainsKey(pending.Item))pending.Item.MirrorStatus="";pending.Item.IsBusy=false;pending.Item.RefreshActions(CanInteract,_clock.GetUtcNow());
 }
 /// <summary>
 /// pullStartedAt and latestDeferredAt are Stopwatch timestamps. Returns true when any card's
 /// waiting state changed.
 /// </summary>
 internal bool CompleteMirrorRefresh(long pullStartedAt,long latestDeferredAt=0)
 {
  VerifyAccess();if(!CheckAuthority())return false;var changed=false;
  // Settles cards stamped at or before the pull start. If the pull deferred something at or after
  // a card's stamp, the card is held, with up to 2 holds. On the third deferral, held reaches 3,
  // not below the limit, so the card shows the held-items notice and stops waiting.
  foreach(var (item, startedAt) in _pendingMirrorPulls.ToArray())if (startedAt<=pullStartedAt){if(latestDeferredAt>=startedAt){var held=_mirrorHeldPulls.GetValueOrDefault(item)+1;if(held<MirrorHeldPullLimit){_mirrorHeldPulls[item]=held;continue;}item.MirrorStatus="ویندوز پس از رفع موارد نگه‌داشته‌شده به‌روز می‌شود.";}else item.MirrorStatus="";_pendingMirrorPulls.Remove(item);_mirrorHeldPulls.Remove(item);changed=true;}
  return changed;
 }
 /// <summary>
 /// The fresh ticket is applied only if no ticket event arrived during the request.
 /// </summary>
 [RelayCommand] public async Task RefreshTicketAsync(AssistantTicketItem? ticket){if(!RequireInteraction()||ticket is null||!TimelineItems.Contains(ticket)||ticket.IsRefreshing)return;var scope=_scope;var version=ticket.LastEventSeq;ticket.IsRefreshing=true;try{var fresh=await _service.GetTicketAsync(ticket.Ref,scope.Token);if(IsCurrent(scope)&&fresh.Ref==ticket.Ref&&version==ticket.LastEventSeq)ticket.ApplyDto(fresh);}catch(Exception ex){if(IsCurrent(scope))ReportError(ex);}finally{if(IsCurrent(scope))ticket.IsRefreshing=false;}}
 internal bool CanUseFileDialog => CheckAuthority() && CanInteract;
 /// <summary>
 /// Downloads first, then asks selectPath with a sanitized name. Returns true only if the file was
 /// written and the scope is still current. Not found or gone marks the file unavailable.
 /// </summary>
 public async Task<bool> SaveFileAsync(AssistantFileItem file,Func<string,string?> selectPath)
 {if(!RequireInteraction()||!ContainsFile(file)||file.IsExpired)return false;var scope=_scope;try{var downloaded=await _service.DownloadFileAsync(file.Ref,scope.Token);if(!IsCurrent(scope))return false;var suggested=SafeFileName(downloaded.FileName);var destination=selectPath(suggested);if(destination is null||!IsCurrent(scope))return false;await WriteFileAsync(destination,downloaded.Bytes,scope.Token,()=>IsCurrent(scope));return IsCurrent(scope);}catch(Exception ex){if(IsCurrent(scope)){if(ex is AssistantApiException { StatusCode: HttpStatusCode.NotFound or HttpStatusCode.Gone })file.MarkUnavailable("فایل منقضی شده یا در دسترس نیست.");ReportError(ex is UnauthorizedAccessException unauthorized?new IOException("دسترسی نوشتن فایل وجود ندارد.",unauthorized):ex);}return false;}
 }
 private bool ContainsFile(AssistantFileItem file)=>TimelineItems.OfType<AssistantMessageItem>().Any(message=>message.Files.Contains(file));
 /// <summary>
 /// Keeps only the last path segment, then removes control and invalid characters and caps it at
 /// 120 chars. It trims spaces and dots, then rejects Windows device names by the stem before the
 /// first dot. Example: "../x/CON.txt" becomes "CON.txt", stem "CON", so the fallback name is used.
 /// </summary>
 internal static string SafeFileName(string name){var last=name.Split(['/','\\'],StringSplitOptions.RemoveEmptyEntries).LastOrDefault()??"";var safe=new string(last.Where(c=>!char.IsControl(c)&&Path.GetInvalidFileNameChars().All(bad=>c!=bad)).ToArray());safe=safe[..Math.Min(safe.Length,120)].Trim(' ','.');var stem=safe.Split('.')[0].TrimEnd().ToUpperInvariant();var reserved=stem is "CON"or"PRN"or"AUX"or"NUL"||(stem.Length==4&&(stem.StartsWith("COM")||stem.StartsWith("LPT"))&&"123456789¹²³".Contains(stem[3]));return safe.Length==0||reserved?"فایل-دستیار":safe;}
 /// <summary>
 /// Writes to a uniquely named .tmp file in the destination folder with CreateNew and flushes it.
 /// It then rechecks cancellation and isAuthorized before moving it over the destination. The
 /// finally deletes the temp file if still present, ignoring IO and access errors.
 /// </summary>
 internal static async Task WriteFileAsync(string path,byte[] bytes,CancellationToken ct,Func<bool> isAuthorized){var destination=Path.GetFullPath(path);var temporary=Path.Combine(Path.GetDirectoryName(destination)!,$".renmeren-{Guid.NewGuid():N}.tmp");try{ct.ThrowIfCancellationRequested();await using(var stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None,81920,FileOptions.Asynchronous|FileOptions.SequentialScan)){await stream.WriteAsync(bytes,ct);await stream.FlushAsync(ct);}ct.ThrowIfCancellationRequested();if(!isAuthorized())throw new OperationCanceledException(ct);File.Move(temporary,destination,overwrite:true);}finally{try{File.Delete(temporary);}catch(Exception ex) when(ex is IOException or UnauthorizedAccessException){}}}
 /// <summary>
 /// Only one fetch loop runs per scope. Each page of 50 starts after the cursor, and a success
 /// clears _endpointUnavailable. If HasMore is set but the cursor did not advance, it throws rather
 /// than loop. The next poll is 5000 ms if unavailable, 500 ms during a turn or send, otherwise
 /// 4000 ms.
 /// </summary>
 private async Task ReadEventsAsync(ConversationScope scope)
 {if(!IsCurrent(scope)||scope.State.Conversation is null||scope.Fetching||IsOffline||!Capabilities.Enabled)return;scope.Fetching=true;var token=scope.Token;try{while(IsCurrent(scope)&&!IsOffline&&Capabilities.Enabled){var before=scope.State.Cursor;var page=await _service.GetEventsAsync(scope.State.Conversation.Ref,before,50,token);if(!IsCurrent(scope))return;_endpointUnavailable=false;foreach(var ev in (page.Items??new()).OrderBy(e=>e.Seq))ApplyEvent(ev);if(!IsCurrent(scope))return;scope.State.Cursor=Math.Max(scope.State.Cursor,page.NextAfter);if(!page.HasMore)break;if(scope.State.Cursor<=before)throw new AssistantApiException("سرور نشانگر ادامه گفتگو را برنگرداند.");}}
 catch(Exception ex){if(IsCurrent(scope))ReportError(ex);}finally{if(IsCurrent(scope)){scope.Fetching=false;_nextPoll=_clock.GetUtcNow().AddMilliseconds(_endpointUnavailable?5000:(IsTurnActive||IsSending?500:4000));UpdateTurn();}}}
 /// <summary>
 /// Always applies to the active scope. Events at or below the cursor are dropped, so repeats and
 /// older events are ignored.
 /// </summary>
 internal void ApplyEvent(AssistantEventEnvelope ev)
 {VerifyAccess();var scope=_scope;var state=scope.State;if(!IsCurrent(scope)||ev.Seq<=state.Cursor)return;state.Cursor=ev.Seq;
  // A message, typing or progress event for a new, non-terminal run adopts it when no run is
  // active.
  var run=string.IsNullOrWhiteSpace(ev.RunRef)?null:ev.RunRef;if(run is not null&&state.Run is null&&!state.TerminalRuns.Contains(run)&&ev.Type is "message" or "typing" or "progress"){state.Run=run;state.Typing=true;}
  // Typing and progress events count only for the active run.
  var active=run is not null&&run==state.Run;
  switch(ev.Type)
  {case "message":{var data=DeserializeEvent<AssistantMessageEventData>(ev.Data);if(data is null)break;var item=new AssistantMessageItem(data,FormatUtcTime(ev.CreatedAt));AddTimelineItem(state,item);if(active&&!item.IsUser)state.Typing=false;foreach(var file in item.Files)_=EnrichFileAsync(scope,file);break;}
   case "typing":if(!active)break;{var data=DeserializeEvent<AssistantTypingEventData>(ev.Data);if(data is not null)state.Typing=data.Active;}break;
   case "progress":if(!active)break;{var data=DeserializeEvent<AssistantProgressEventData>(ev.Data);if(data is not null)state.Progress=data.Text??"";}break;
   // An unknown card is added first. The snapshot is then applied, which also feeds any pending
   // decision.
   case "card":{var data=DeserializeEvent<AssistantCardDto>(ev.Data);if(data is null||string.IsNullOrEmpty(data.Ref))break;var card=TimelineItems.OfType<AssistantCardItem>().FirstOrDefault(c=>c.Ref==data.Ref);if(card is null){card=new AssistantCardItem(data,CanInteract);AddTimelineItem(state,card);}ApplyCardSnapshot(card,data,ev.Seq,state);break;}
   // The event Seq is stored so RefreshTicketAsync can discard stale replies.
   case "ticket":{var data=DeserializeEvent<AssistantTicketDto>(ev.Data);if(data is null||string.IsNullOrEmpty(data.Ref))break;var ticket=TimelineItems.OfType<AssistantTicketItem>().FirstOrDefault(t=>t.Ref==data.Ref);if(ticket is null){ticket=new AssistantTicketItem(data);AddTimelineItem(state,ticket);}else ticket.ApplyDto(data);ticket.LastEventSeq=ev.Seq;break;}
   case "failed":
   case "completed":
    // The run is marked terminal even when not active, so later events cannot adopt it. A failed
    // event shows its text.
    if(run is not null){state.TerminalRuns.Add(run);if(active){state.Run=null;state.Typing=false;state.Progress="";if(ev.Type=="failed"){var failed=DeserializeEvent<AssistantFailedEventData>(ev.Data);if(failed is not null)ErrorBannerText=failed.Text;}}}break;
  }UpdateTurn();TimelineUpdated?.Invoke(this,EventArgs.Empty);
 }
 /// <summary>
 /// Keeps the cached state and the bound collection in step; callers pass the active state.
 /// </summary>
 private void AddTimelineItem(ConversationState state,AssistantTimelineItem item){state.Timeline.Add(item);TimelineItems.Add(item);}      
 /// <summary>
 /// Not found or gone marks the file unavailable without a banner; other errors are reported.
 /// </summary>
 private async Task EnrichFileAsync(ConversationScope scope,AssistantFileItem file){if(!IsCurrent(scope)||IsOffline)return;try{var metadata=await _service.GetFileAsync(file.Ref,scope.Token);if(IsCurrent(scope)&&metadata.Ref==file.Ref)file.ApplyDto(metadata);}catch(Exception ex){if(!IsCurrent(scope))return;if(ex is AssistantApiException { StatusCode: HttpStatusCode.NotFound or HttpStatusCode.Gone }){file.MarkUnavailable("فایل منقضی شده یا در دسترس نیست.");return;}ReportError(ex);}}
 /// <summary>
 /// Cancellation is ignored, and unauthorized errors revoke. Network errors mark the endpoint
 /// unavailable; 503 only recomputes availability and shows the message. IO and argument errors get
 /// a file message; anything else gets a generic one.
 /// </summary>
 private void ReportError(Exception error){if(error is OperationCanceledException)return;if(error is UnauthorizedAccessException||error is AssistantApiException { IsUnauthorizedOrForbidden: true }){Revoke(error.Message);return;}if(error is AssistantApiException api){if(api.IsNetworkError||api.StatusCode==HttpStatusCode.ServiceUnavailable){_endpointUnavailable|=api.IsNetworkError;UpdateAvailability();}ErrorBannerText=api.Message;return;}ErrorBannerText=error is IOException or ArgumentException?"خواندن یا نوشتن فایل ممکن نشد. فایل و دسترسی پوشه را بررسی کنید.":"دستیار نتوانست این درخواست را کامل کند. دوباره تلاش کنید.";}
 /// <summary>
 /// Revocation is permanent for this instance. It stops the timer, cancels _lifetime and so every
 /// linked scope, clears all state and raises AccessRevoked.
 /// </summary>
 private void Revoke(string message){_revoked=true;_timer?.Stop();_lifetime.Cancel();Conversations.Clear();TimelineItems.Clear();PendingAttachments.Clear();_states.Clear();_pendingMirrorPulls.Clear();_mirrorHeldPulls.Clear();_cardDecisions.Clear();_scope.State.Attachments.Clear();_scope.State.Timeline.Clear();_scope.State.RetryId=_scope.State.RetryBody=null;SelectedConversation=null;DraftText="";ProgressText="";IsLoading=IsSending=IsTurnActive=IsTyping=false;HasMoreHistory=false;UpdateAvailability();ErrorBannerText=message;AccessRevoked?.Invoke(this,EventArgs.Empty);}     
 private static readonly JsonSerializerOptions EventJsonOptions=new(){PropertyNameCaseInsensitive=true};
 /// <summary>
 /// Undefined, null or unparsable JSON gives default. Property names match case-insensitively.
 /// </summary>
 private static T? DeserializeEvent<T>(JsonElement element)=>element.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null?default:Try(()=>element.Deserialize<T>(EventJsonOptions));
 private static T? Try<T>(Func<T?> action){try{return action();}catch(JsonException){return default;}}
 /// <summary>
 /// Parses as UTC, converts with ClinicClock.FromUtc and formats as HH:mm in Persian digits.
 /// Unparsable input gives an empty string.
 /// </summary>
 internal static string FormatUtcTime(string isoUtc)=>DateTimeOffset.TryParse(isoUtc,System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.AssumeUniversal|System.Globalization.DateTimeStyles.AdjustToUniversal,out var dto)?ToPersianDigits(ClinicClock.FromUtc(dto.UtcDateTime).ToString("HH:mm",System.Globalization.CultureInfo.InvariantCulture)):"";
 /// <summary>
 /// Whole bytes below 1024, truncated kilobytes below 1 MiB, otherwise megabytes to one decimal.
 /// Example: 1536 gives 1 KB, and 1572864 gives 1.5 MB.
 /// </summary>
 internal static string FormatFileSize(long bytes)=>bytes<1024?ToPersianDigits(bytes.ToString())+" بایت":bytes<1024*1024?ToPersianDigits((bytes/1024L).ToString())+" کیلوبایت":ToPersianDigits((bytes/(1024.0*1024)).ToString("0.0"))+" مگابایت";
 internal static string ToPersianDigits(string input)=>ClinicManager.Core.Money.TomanText.ToPersianDigits(input);
 /// <summary>
 /// Runs once. It unsubscribes from AvailabilityChanged, cancels _lifetime, and disposes the active
 /// scope's source and the lifetime source.
 /// </summary>
 public void Dispose()
 {VerifyAccess();if(_disposed)return;_disposed=true;_timer?.Stop();_service.AvailabilityChanged-=OnAvailabilityChanged;_lifetime.Cancel();_scope.Cancellation.Dispose();_lifetime.Dispose();}
}
