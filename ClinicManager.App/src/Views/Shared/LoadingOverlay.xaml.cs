/*
 * Busy overlay whose visibility, message, progress and cancel flag are dependency properties.
 * Show, ShowWithProgress and Hide drive it from code, and OnIsVisibleChanged routes IsVisible
 * changes made elsewhere, such as from a binding, to Show or Hide. Hide fades out first and clears
 * IsVisible, Progress, Message and ShowProgress only when the storyboard completes;
 * _completingHide stops that final reset from starting another Hide. Cancel_Click raises
 * OnCancelled so the owner can stop its work.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using Storyboard = System.Windows.Media.Animation.Storyboard;

namespace ClinicManager.App.Views.Shared;

public partial class LoadingOverlay : UserControl
{
    public static readonly DependencyProperty IsVisibleProperty =
        DependencyProperty.Register(nameof(IsVisible), typeof(bool), typeof(LoadingOverlay),
            new PropertyMetadata(false, OnIsVisibleChanged));

    public static readonly DependencyProperty MessageProperty =
        DependencyProperty.Register(nameof(Message), typeof(string), typeof(LoadingOverlay),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty ProgressProperty =
        DependencyProperty.Register(nameof(Progress), typeof(double), typeof(LoadingOverlay),
            new PropertyMetadata(0.0));

    public static readonly DependencyProperty ShowProgressProperty =
        DependencyProperty.Register(nameof(ShowProgress), typeof(bool), typeof(LoadingOverlay),
            new PropertyMetadata(false));

    public static readonly DependencyProperty CanCancelProperty =
        DependencyProperty.Register(nameof(CanCancel), typeof(bool), typeof(LoadingOverlay),
            new PropertyMetadata(false));

    /// <summary>
    /// True only while the fade-out completion handler sets IsVisible to false, so
    /// OnIsVisibleChanged does not start another fade-out in response.
    /// </summary>
    private bool _completingHide;

    public LoadingOverlay()
    {
        InitializeComponent();
    }

    public event EventHandler? OnCancelled;

    public bool IsVisible
    {
        get => (bool)GetValue(IsVisibleProperty);
        set => SetValue(IsVisibleProperty, value);
    }

    public string Message
    {
        get => (string)GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public double Progress
    {
        get => (double)GetValue(ProgressProperty);
        set => SetValue(ProgressProperty, value);
    }

    public bool ShowProgress
    {
        get => (bool)GetValue(ShowProgressProperty);
        set => SetValue(ShowProgressProperty, value);
    }

    public bool CanCancel
    {
        get => (bool)GetValue(CanCancelProperty);
        set => SetValue(CanCancelProperty, value);
    }

    /// <summary>
    /// Computed from Message on each read, so null and empty both count as no message.
    /// </summary>
    public bool HasMessage => !string.IsNullOrEmpty(Message);

    /// <summary>
    /// Formats Progress with no decimals and a percent sign; for example, 42.6 gives "43%".
    /// </summary>
    public string ProgressText => $"{Progress:N0}%";

    private static void OnIsVisibleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var overlay = (LoadingOverlay)d;
        // Setting true calls Show with the current CanCancel. Setting false starts the fade-out
        // unless the change comes from Hide's own completion handler.
        if ((bool)e.NewValue)
            overlay.Show(null, overlay.CanCancel);
        else if (!overlay._completingHide)
            overlay.Hide();
    }

    public void Show(string? message = null, bool canCancel = false)
    {
        if (message != null)
            Message = message;
        
        CanCancel = canCancel;
        IsVisible = true;
        
        var fadeIn = (Storyboard)FindResource("FadeInStoryboard");
        BeginStoryboard(fadeIn);
    }

    public void Hide()
    {
        var fadeOut = (Storyboard)FindResource("FadeOutStoryboard");
        // The reset runs on completion rather than before, so the message and progress stay on
        // screen while the overlay fades out.
        fadeOut.Completed += (s, e) =>
        {
            _completingHide = true;
            IsVisible = false;
            _completingHide = false;
            Progress = 0;
            Message = string.Empty;
            ShowProgress = false;
        };
        BeginStoryboard(fadeOut);
    }

    /// <summary>
    /// Unlike Show, this always replaces the message and resets progress to 0 before fading in, and
    /// by default it allows cancelling.
    /// </summary>
    public void ShowWithProgress(string message, bool canCancel = true)
    {
        Message = message;
        ShowProgress = true;
        Progress = 0;
        CanCancel = canCancel;
        IsVisible = true;
        
        var fadeIn = (Storyboard)FindResource("FadeInStoryboard");
        BeginStoryboard(fadeIn);
    }

    public void UpdateProgress(double progress, string? message = null)
    {
        // Clamps to the range 0 to 100, so 150 becomes 100 and -5 becomes 0.
        Progress = Math.Min(100, Math.Max(0, progress));
        if (message != null)
            Message = message;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        OnCancelled?.Invoke(this, EventArgs.Empty);
    }
}
