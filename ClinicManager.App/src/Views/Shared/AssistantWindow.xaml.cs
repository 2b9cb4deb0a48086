/*
 * Hosts the clinic assistant chat in a draggable window that can be pinned above other windows,
 * backed by an AssistantViewModel created in the constructor. View model events are re-raised or
 * handled here: card mutations are re-raised, timeline updates scroll the chat, and revoked access
 * closes the window. File attachments arrive through a dialog or drag and drop, plain Enter sends
 * a message, and downloads ask for a save path through a dialog. On close, OnClosing records
 * whether this window had focus, and OnClosed unhooks and disposes the view model, then hands
 * focus back to the returning window.
 */
using System.Windows;
using ClinicManager.App.Services;
using ClinicManager.App.ViewModels;
using ClinicManager.Core.Help;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;

namespace ClinicManager.App.Views.Shared;

public partial class AssistantWindow : Window
{
    /// <summary>
    /// Window to reactivate after this one closes; it is cleared in OnClosed.
    /// </summary>
    private Window? _returnFocusTo;
    /// <summary>
    /// Set in OnClosing; true only if this window was active when closing began.
    /// </summary>
    private bool _restoreFocus;

    public AssistantViewModel ViewModel { get; }

    /// <summary>Raised when the view model reports an applied card mutation.</summary>
    public event EventHandler<AssistantCardDto>? CardMutationApplied;

    /// <summary>
    /// No return window is given here, so no placement behaviour is attached.
    /// </summary>
    public AssistantWindow(IClinicAssistantService service)
        : this(service, returnFocusTo: null)
    {
    }

    internal AssistantWindow(
        IClinicAssistantService service,
        Window? returnFocusTo,
        Action<Window>? attachPlacement = null)
    {
        InitializeComponent();
        _returnFocusTo = returnFocusTo;
        // Placement is attached only when a return window exists, using
        // AssistantWindowPlacement.Attach unless a delegate is supplied.
        if (returnFocusTo is not null)
        {
            (attachPlacement ?? AssistantWindowPlacement.Attach)(this);
        }
        // The three subscriptions below are removed in OnClosed before the view model is disposed.
        ViewModel = new AssistantViewModel(service, Dispatcher);
        DataContext = ViewModel;
        ViewModel.CardMutationApplied += OnCardMutationApplied;
        ViewModel.TimelineUpdated += OnTimelineUpdated;
        ViewModel.AccessRevoked += OnAccessRevoked;
        Loaded += OnLoaded;
    }

    public void UpdatePageContext(
        ClinicManager.Core.Help.HelpPageKey pageKey,
        string pageTitle,
        int? entityId = null,
        string? overridePage = null) =>
        ViewModel.UpdatePageContext(pageKey, pageTitle, entityId, overridePage);

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        await ViewModel.InitializeAsync();
    }

    internal void FocusComposer()
    {
        // Queued at Input priority so focus is applied after pending work. It is skipped if by
        // then the window is hidden or another window is active.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            if (!IsVisible || !IsActive)
            {
                return;
            }
            ComposerInput.Focus();
            // Sets both logical focus and keyboard focus on the composer.
            System.Windows.Input.Keyboard.Focus(ComposerInput);
        });
    }

    private void OnAccessRevoked(object? sender, EventArgs e) => Close();

    private void OnCardMutationApplied(object? sender, AssistantCardDto card) =>
        CardMutationApplied?.Invoke(this, card);
    private void OnTimelineUpdated(object? sender, EventArgs e)
    {
        // Posted to the dispatcher so the scroll runs after the current update has been processed.
        Dispatcher.BeginInvoke(() =>
        {
            ChatScrollViewer?.ScrollToEnd();
        });
    }

    private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, so it is called only then.
        if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void PinTopmost_Click(object sender, RoutedEventArgs e)
    {
        Topmost = !Topmost;
        // The tooltip text is switched to match the new pin state.
        PinTopmostButton.ToolTip = Topmost ? "برداشتن سنجاق" : "سنجاق روی صفحه";
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private async void ConversationCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The IsLoaded check ignores selection changes raised before the window has loaded.
        if (e.AddedItems.Count > 0 && e.AddedItems[0] is AssistantConversation conv && IsLoaded)
        {
            await ViewModel.SelectConversationAsync(conv);
        }
    }

    private async void AttachFile_Click(object sender, RoutedEventArgs e)
    {
        // Both the file dialog flag and the attach flag must allow it, or the dialog never opens.
        if (!ViewModel.CanUseFileDialog || !ViewModel.CanAttach)
        {
            return;
        }
        var dialog = new OpenFileDialog
        {
            Title = "انتخاب فایل برای دستیار کلینیک",
            Filter = "فایل‌های مجاز|*.png;*.jpg;*.jpeg;*.pdf;*.docx|همه فایل‌ها|*.*",
            Multiselect = true
        };
        // ShowDialog returns a nullable bool; only true proceeds, and all selected files are
        // passed together.
        if (dialog.ShowDialog(this) == true)
        {
            await ViewModel.AttachFilesAsync(dialog.FileNames);
        }
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Shows a copy cursor only when attaching is allowed and the drag carries file paths.
        // Marking the event handled keeps default handling from replacing the effect.
        e.Effects = ViewModel.CanAttach && e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private async void Window_Drop(object sender, DragEventArgs e)
    {
        // Drops without a non-empty array of file paths are ignored and left unhandled.
        if (!e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0)
        {
            return;
        }
        e.Handled = true;
        await ViewModel.AttachFilesAsync(paths);
    }

    private async void ComposerInput_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Only Enter with no modifier sends; combinations such as Shift+Enter go on to the text
        // box.
        if (e.Key == System.Windows.Input.Key.Enter && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.None)
        {
            // Handled even when sending is not possible, so a plain Enter never reaches the text
            // box.
            e.Handled = true;
            if (ViewModel.CanSend && ViewModel.SendMessageCommand.CanExecute(null))
            {
                await ViewModel.SendMessageCommand.ExecuteAsync(null);
            }
        }
    }

    private async void DownloadFile_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's Tag must carry the file item to save.
        if (sender is not System.Windows.Controls.Button btn || btn.Tag is not AssistantFileItem file)
        {
            return;
        }
        // The view model receives a callback that shows a save dialog prefilled with the suggested
        // name and returns the chosen path, or null on cancel.
        var saved = await ViewModel.SaveFileAsync(file, fileName =>
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "ذخیره فایل دستیار کلینیک",
                FileName = fileName
            };
            return dialog.ShowDialog(this) == true ? dialog.FileName : null;
        });
        // A toast appears only when the view model reports the file as saved.
        if (saved)
        {
            ToastService.Success("فایل با موفقیت ذخیره شد.");
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Handlers are removed before Dispose so that no view model event reaches this closed
        // window.
        ViewModel.CardMutationApplied -= OnCardMutationApplied;
        ViewModel.TimelineUpdated -= OnTimelineUpdated;
        ViewModel.AccessRevoked -= OnAccessRevoked;
        ViewModel.Dispose();
        base.OnClosed(e);

        // The field is cleared so the closed window stops referencing its owner.
        var owner = _returnFocusTo;
        _returnFocusTo = null;
        // The owner is activated only if it is still visible and this window had focus when
        // closing began.
        if (owner?.IsVisible == true && _restoreFocus)
        {
            owner.Activate();
        }
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Captured here because once the window has closed, IsActive no longer reflects focus at
        // close time.
        _restoreFocus = IsActive;
        base.OnClosing(e);
    }
}
