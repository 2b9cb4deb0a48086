/*
 * Lists the clinical note images stored for one client as cards. From each card the user can open
 * the full image in a zoom-and-rotate preview window or delete it after confirming, and the panel
 * can also upload a new file under a typed title. Each list load increments a generation counter,
 * and the control's Unloaded handler increments it too; async callbacks compare their captured
 * value against it, so a superseded load, or a download that finishes late, leaves the current
 * view untouched. A shared busy flag stops upload, delete and refresh from overlapping. The image
 * service and role come from the constructor when given, otherwise they are resolved from the
 * application's services on every use.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ClinicManager.App.Helpers;
using ClinicManager.App.Services;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;

namespace ClinicManager.App.Controls;

public sealed class ClinicalImagesPanel : UserControl
{
    private readonly Client _client;
    private readonly Session? _session;
    private readonly IClinicalImageService? _providedService;
    private readonly string? _providedRole;
    private readonly StackPanel _cards = new();
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
    private readonly Button _upload = new() { Content = "+ افزودن تصویر یادداشت", Padding = new Thickness(12, 8, 12, 8) };
    /// <summary>
    /// Incremented by every LoadAsync call and on Unloaded; callbacks capture the value current
    /// when their card was built and compare against it after each await.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Set by upload and delete only; refresh, upload and delete all check it, but LoadAsync itself
    /// ignores it.
    /// </summary>
    private bool _busy;

    public ClinicalImagesPanel(Client client, Session? session = null, IClinicalImageService? service = null, string? role = null)
    {
        _client = client;
        _session = session;
        _providedService = service;
        _providedRole = role;
        FlowDirection = FlowDirection.RightToLeft;

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = "تصاویر یادداشت", FontSize = 15, FontWeight = FontWeights.SemiBold });
        stack.Children.Add(new TextBlock { Text = "برگه‌های محرمانه؛ برای خواندن روی تصویر کلیک کنید.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 8) });
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        actions.Children.Add(_upload);
        var refresh = new Button { Content = "تازه‌سازی", Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(8, 0, 0, 0) };
        actions.Children.Add(refresh);
        // Refresh is skipped while busy because upload and delete already reload the list
        // themselves when they finish.
        refresh.Click += async (_, _) => { if (!_busy) await LoadAsync(); };
        _upload.Click += async (_, _) => await UploadAsync();
        stack.Children.Add(actions);
        stack.Children.Add(_status);
        stack.Children.Add(_cards);
        var border = new Border { Child = stack, Padding = new Thickness(16), CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, 14) };
        border.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        border.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        Content = border;

        Loaded += async (_, _) => await LoadAsync();
        // Bumping the generation here makes any list or content call still in flight return
        // without adding cards or opening a preview.
        Unloaded += (_, _) => { _generation++; _cards.Children.Clear(); };
    }

    /// <summary>
    /// The constructor role wins; otherwise the current user's role is used, or an empty string
    /// when there is no user, and that value goes to the edit-permission check.
    /// </summary>
    private string Role => _providedRole ?? App.Current.GetService<IAuthService>().GetCurrentUser()?.Role ?? "";
    private IClinicalImageService Service => _providedService ?? App.Current.GetService<IClinicalImageService>();

    private async Task LoadAsync()
    {
        // For example, a load that captured 3 is still awaiting when the user refreshes (now 4);
        // when it returns, 3 != 4 and it adds nothing.
        var generation = ++_generation;
        _cards.Children.Clear();
        _status.Text = "در حال بارگذاری تصاویر…";
        try
        {
            var items = await Service.ListAsync(_client);
            if (generation != _generation) return;
            _status.Text = items.Count == 0 ? "هنوز تصویری ثبت نشده است." : $"{items.Count} تصویر";
            foreach (var item in items)
            {
                var card = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 5, 0, 5) };
                var state = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 11,
                    Foreground = (System.Windows.Media.Brush)Application.Current.Resources["WarningBrush"],
                    Margin = new Thickness(0, 3, 0, 3)
                };
                var view = new Button { Content = item.Title, Padding = new Thickness(0), BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand };
                view.SetResourceReference(Control.ForegroundProperty, "TextSecondaryBrush");
                view.Click += async (_, _) =>
                {
                    view.IsEnabled = false;
                    try
                    {
                        var bytes = await Service.ContentAsync(item);
                        // If the list was reloaded or the control unloaded while the bytes were
                        // downloading, no preview is shown.
                        if (generation != _generation) return;
                        var bitmap = new BitmapImage();
                        using var stream = new MemoryStream(bytes);
                        bitmap.BeginInit();
                        // OnLoad decodes the pixels during EndInit, so the MemoryStream can be
                        // disposed when the using scope ends; Freeze then makes the bitmap
                        // read-only.
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.StreamSource = stream;
                        bitmap.EndInit();
                        bitmap.Freeze();
                        Preview(bitmap, item.Title);
                    }
                    catch (Exception ex)
                    {
                        state.Text = "دریافت برگه کامل ممکن نشد: " + ex.Message;
                        // The error line is appended to the card only once; later failures just
                        // overwrite its text.
                        if (!card.Children.Contains(state)) card.Children.Add(state);
                    }
                    finally { view.IsEnabled = true; }
                };
                card.Children.Add(view);
                var remove = new Button { Content = "🗑", ToolTip = "حذف تصویر", Padding = new Thickness(8, 5, 8, 5), Margin = new Thickness(8, 0, 0, 0), Cursor = System.Windows.Input.Cursors.Hand };
                remove.SetResourceReference(Control.ForegroundProperty, "TextSecondaryBrush"); card.Children.Add(remove);
                remove.Click += async (_, _) =>
                {
                    // The confirmation defaults to No, and only an explicit Yes continues; a busy
                    // panel ignores the click entirely.
                    if (_busy || System.Windows.MessageBox.Show(Window.GetWindow(this), item.Title, "حذف تصویر یادداشت", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.No, System.Windows.MessageBoxOptions.RtlReading) != System.Windows.MessageBoxResult.Yes) return;
                    _busy = true;
                    // _busy stays true through the reload, so refresh and upload remain blocked
                    // until the rebuilt list is in place.
                    try { await Service.RemoveAsync(item); await LoadAsync(); }
                    catch (Exception ex) { _status.Text = ClinicManager.App.Infrastructure.UserFacingError.Safe(ex, "حذف تصویر ممکن نشد."); }
                    finally { _busy = false; }
                };
                // Width and Height are formatted as whole numbers, then converted to Persian
                // digits for the label.
                card.Children.Add(new TextBlock { Text = $"  ({item.MimeType}, {PersianCalendarHelper.ToPersianDigits(((double)item.Width).ToString("0"))}×{PersianCalendarHelper.ToPersianDigits(((double)item.Height).ToString("0"))})", Foreground = (System.Windows.Media.Brush)Application.Current.Resources["TextSecondaryBrush"], FontSize = 11, VerticalAlignment = VerticalAlignment.Center });
                _cards.Children.Add(card);
            }
        }
        catch (Exception ex)
        {
            // Failures from a superseded load are dropped as well, so they cannot overwrite the
            // newer status text.
            if (generation != _generation) return;
            _status.Text = "بارگذاری تصاویر ممکن نشد: " + ex.Message;
        }
    }

    private async Task UploadAsync()
    {
        // Returns silently, with no message, when busy or when the role cannot edit medical
        // records.
        if (_busy || !RoleAccess.CanEditMedicalRecords(Role)) return;
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "انتخاب تصویر یادداشت", Filter = "تصاویر|*.jpg;*.jpeg;*.png;*.webp", Multiselect = false };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        // The title defaults to the chosen file's name without its extension and is limited to 200
        // characters.
        var title = new TextBox { Text = Path.GetFileNameWithoutExtension(dialog.FileName), MaxLength = 200, Margin = new Thickness(0, 12, 0, 12), MinHeight = 36 };
        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(new TextBlock { Text = "عنوان برگه", FontWeight = FontWeights.SemiBold }); panel.Children.Add(title);
        var accept = new Button { Content = "بارگذاری تصویر", Padding = new Thickness(12, 8, 12, 8), IsDefault = true };
        panel.Children.Add(accept);
        var prompt = new Window { Title = "افزودن تصویر یادداشت", Owner = Window.GetWindow(this), Content = panel, Width = 390, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, FlowDirection = FlowDirection.RightToLeft };
        // Setting DialogResult closes the modal prompt; closing it any other way makes ShowDialog
        // return something other than true, which cancels the upload.
        accept.Click += (_, _) => { prompt.DialogResult = true; };
        if (prompt.ShowDialog() != true) return;
        // Busy is set only after both the file dialog and the title prompt are accepted.
        _busy = true; _upload.IsEnabled = false; _status.Text = "در حال بارگذاری تصویر…";
        try
        {
            var image = await Service.UploadAsync(_client, dialog.FileName, title.Text, _session);
            await LoadAsync();
            // A pending operation id means the image was saved locally and is awaiting server
            // confirmation, and the toast says so.
            ToastService.Success(image.PendingOperationId.HasValue ? "تصویر روی این کامپیوتر ذخیره شد و در انتظار تأیید سرور است." : "تصویر به پرونده اضافه شد.", null);
        }
        catch (Exception ex) { _status.Text = "بارگذاری تصویر ممکن نشد: " + ex.Message; }
        finally { _busy = false; _upload.IsEnabled = true; }
    }

    private void Preview(BitmapSource bitmap, string title)
    {
        var image = new Image { Source = bitmap, Stretch = Stretch.Uniform, Width = 680 };
        var scale = new ScaleTransform(1, 1);
        var rotation = new RotateTransform();
        var transform = new TransformGroup();
        transform.Children.Add(scale); transform.Children.Add(rotation);
        // A LayoutTransform is used so the scaled and rotated size takes part in layout, which
        // lets the ScrollViewer scroll over the enlarged or turned image.
        image.LayoutTransform = transform;
        var panel = new DockPanel { Margin = new Thickness(12) };
        var tools = new StackPanel { Orientation = Orientation.Horizontal };
        var zoom = new Slider { Minimum = 1, Maximum = 3, Value = 1, Width = 200, Margin = new Thickness(8), TickFrequency = .25 };
        zoom.ValueChanged += (_, _) => scale.ScaleX = scale.ScaleY = zoom.Value;
        var turn = new Button { Content = "چرخش برگه", Padding = new Thickness(12, 6, 12, 6) };
        // The angle cycles through 0, 90, 180, 270 and back to 0.
        turn.Click += (_, _) => rotation.Angle = (rotation.Angle + 90) % 360;
        tools.Children.Add(new TextBlock { Text = "بزرگ‌نمایی", VerticalAlignment = VerticalAlignment.Center });
        tools.Children.Add(zoom); tools.Children.Add(turn);
        DockPanel.SetDock(tools, Dock.Top); panel.Children.Add(tools);
        panel.Children.Add(new ScrollViewer { Content = image, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // The preview is modal and capped at the screen work-area height.
        new Window { Title = title, Owner = Window.GetWindow(this), Content = panel, Width = 780, Height = 720, MaxHeight = SystemParameters.WorkArea.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, FlowDirection = FlowDirection.RightToLeft }.ShowDialog();
    }
}
