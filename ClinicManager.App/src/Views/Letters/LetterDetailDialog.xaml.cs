/*
 * Shows one letter in a movable dialog with content, history and workflow tabs. It lets the user
 * edit, print, mark as sent or delete the letter, depending on its status and the user's role, and
 * it also lays out the printable page. On Loaded the letter and its attachment list are fetched
 * into the shared _letter and _attachments fields, and the header, content fields and action
 * buttons are filled from them. Printing gathers the clinic's identity (clinic service first,
 * settings as fallback) and the endorsements, builds a single-page FixedDocument through
 * BuildLetterDocument and its static helpers, and then records the print on the server. Every
 * workflow action goes through RunWorkflowActionAsync, which stores the server's returned workflow
 * and re-renders the workflow panel from it.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Printing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ClinicManager.Api;
using ClinicManager.App.Helpers;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.App.Views.Shared;

namespace ClinicManager.App.Views.Letters
{
    public partial class LetterDetailDialog : Window
    {
        /// <summary>
        /// Passed in by the caller and reused by the edit dialog, so the editor and this view work
        /// against the same service instance.
        /// </summary>
        private readonly ILetterService _letterService;
        /// <summary>
        /// Resolved from the application's service container rather than passed in. It is only read
        /// when the action buttons are configured, to find the current user's role.
        /// </summary>
        private readonly IAuthService _authService;
        /// <summary>
        /// Fixed for the dialog's lifetime. Every reload, history read, workflow call and delete
        /// uses this id rather than _letter.Id.
        /// </summary>
        private readonly int _letterId;
        /// <summary>
        /// Null until the first load completes, and also after a failed lookup. Each handler checks
        /// it first and does nothing while it is null.
        /// </summary>
        private Letter? _letter;
        /// <summary>
        /// Filled during load from the API. Any failure there leaves an empty list, and printing
        /// then falls back to the count stored on the letter itself.
        /// </summary>
        private List<ClinicManager.Core.Models.LetterAttachmentDto> _attachments = new();
        /// <summary>
        /// Records the last tab name passed to SwitchTab.
        /// </summary>
        private string _activeTab = "Content";

        public LetterDetailDialog(ILetterService letterService, int letterId)
        {
            // Must run before any named element is touched, because the rest of the constructor
            // and every handler rely on the XAML-generated fields.
            InitializeComponent();
            // A null service is not checked here; the first load would throw inside its own try
            // and show an error.
            _letterService = letterService;
            _authService = App.Current.GetService<IAuthService>();
            // The id is stored before Loaded is hooked, because OnLoaded reads it through
            // LoadLetterAsync.
            _letterId = letterId;

            // Load data after the window is fully rendered
            this.Loaded += OnLoaded;
        }

        /// <summary>
        /// async void because it is an event handler. LoadLetterAsync catches its own exceptions,
        /// so nothing escapes to the dispatcher from the await.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The load is awaited first so the content panel is shown only after its fields have
            // been filled.
            await LoadLetterAsync();
            // Shows the Content panel and styles the tab strip, since no tab is marked active
            // until SwitchTab runs.
            SwitchTab("Content"); // Manually call once after loading
        }

        #region Load Data

        /// <summary>
        /// Fetches the letter, fills the header, loads attachments, then fills the content tab and
        /// action buttons. The same method serves first load, the refresh after editing and the
        /// refresh after sending.
        /// </summary>
        private async System.Threading.Tasks.Task LoadLetterAsync()
        {
            try
            {
                // The overlay stays visible for the whole load; the finally block hides it on
                // every path, including the not-found early return.
                LoadingPanel.Visibility = Visibility.Visible;

                // A null result means the letter was not found. The dialog then reports it and
                // closes.
                _letter = await _letterService.GetLetterWithDetailsAsync(_letterId);

                if (_letter == null)
                {
                    // The message is shown before closing, so the user sees why the window
                    // disappears.
                    MessageDialog.ShowError("نامه یافت نشد.");
                    this.Close();
                    return;
                }

                // Update header
                TxtHeaderTitle.Text = _letter.Title ?? "نامه";
                // The subtitle joins the letter number and the status text with a vertical bar,
                // for example "123 | Draft".
                TxtHeaderSubtitle.Text = $"{_letter.LetterNumber} | {_letter.StatusDisplay}";

                // Load attachments
                try
                {
                    // The API client is optional here. With none registered, the attachment list
                    // keeps its previous value.
                    var api = App.Current.GetService<IApiClient>();
                    if (api != null)
                        _attachments = await api.GetLetterAttachmentsAsync(_letterId);
                }
                catch { _attachments = new List<ClinicManager.Core.Models.LetterAttachmentDto>(); }

                // Populate content tab
                PopulateContent();

                // Configure action buttons based on status and role
                ConfigureActionButtons();
            }
            catch (Exception ex)
            {
                // Any failure in fetching or populating is shown with the exception text. The
                // dialog stays open and any fields already set keep their values.
                MessageDialog.ShowError($"خطا در بارگذاری: {ex.Message}");
            }
            finally
            {
                // Runs even after Close() in the not-found branch, so the overlay never stays
                // stuck on a reused instance.
                LoadingPanel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Copies the loaded letter into the read-only content fields, substituting "-" for missing
        /// values.
        /// </summary>
        private void PopulateContent()
        {
            // Guard for calls made before a successful load.
            if (_letter == null) return;

            TxtLetterNumber.Text = _letter.LetterNumber ?? "-";
            TxtType.Text = _letter.LetterTypeDisplay;
            TxtDirection.Text = _letter.DirectionDisplay;
            TxtStatus.Text = _letter.StatusDisplay;
            TxtPriority.Text = _letter.PriorityDisplay;
            // Creation time is shown in the Jalali calendar with the time, through the shared date
            // helper.
            TxtCreatedAt.Text = JalaliDate.ShortWithTime(_letter.CreatedAt);

            // The sender's title is appended in parentheses only when present, for example "Name
            // (Title)". With no sender name the whole field is "-", even if a title exists.
            TxtSender.Text = string.IsNullOrEmpty(_letter.SenderName)
                ? "-"
                : _letter.SenderName + (string.IsNullOrEmpty(_letter.SenderTitle) ? "" : $" ({_letter.SenderTitle})");

            // The organization follows the recipient name after " - ". With no recipient name the
            // field is "-" regardless of organization.
            TxtRecipient.Text = string.IsNullOrEmpty(_letter.RecipientName)
                ? "-"
                : _letter.RecipientName + (string.IsNullOrEmpty(_letter.RecipientOrganization) ? "" : $" - {_letter.RecipientOrganization}");

            TxtTitle.Text = _letter.Title ?? "-";
            // Body text is shown as stored; the Persian typography normalisation is applied only
            // on the printed page.
            TxtBody.Text = _letter.Body ?? "-";
        }

        /// <summary>
        /// Sets the visibility of the Edit, Print, Send and Delete buttons from the letter status
        /// and the current user's role. Print is available in every status.
        /// </summary>
        private void ConfigureActionButtons()
        {
            if (_letter == null) return;

            // With no logged-in user the role becomes an empty string, and RoleAccess decides what
            // an empty role may do.
            var currentUser = _authService.GetCurrentUser();
            var role = currentUser?.Role ?? "";

            // Hide all action buttons by default
            BtnEdit.Visibility = Visibility.Collapsed;
            // All four buttons are reset first, so a refresh after a status change never leaves a
            // button from the previous status visible.
            BtnPrint.Visibility = Visibility.Collapsed;
            BtnSend.Visibility = Visibility.Collapsed;
            BtnDelete.Visibility = Visibility.Collapsed;

            // Show buttons based on status
            BtnPrint.Visibility = Visibility.Visible;

            // Statuses not listed below show only Print.
            switch (_letter.Status)
            {
                // Draft, PendingApproval and Approved are the only statuses in which Send is
                // offered. Send is gated by the same permission as Edit.
                case LetterStatus.Draft:
                case LetterStatus.PendingApproval:
                case LetterStatus.Approved:
                    if (RoleAccess.CanEditLetter(role)) BtnEdit.Visibility = Visibility.Visible;
                    if (RoleAccess.CanEditLetter(role)) BtnSend.Visibility = Visibility.Visible;
                    if (RoleAccess.CanDeleteLetter(role)) BtnDelete.Visibility = Visibility.Visible;
                    break;
                // A sent letter can still be edited by an editor, but cannot be sent again.
                case LetterStatus.Sent:
                    if (RoleAccess.CanEditLetter(role)) BtnEdit.Visibility = Visibility.Visible;
                    if (RoleAccess.CanDeleteLetter(role)) BtnDelete.Visibility = Visibility.Visible;
                    break;
                // Delivered and archived letters can only be printed or, with permission, deleted.
                case LetterStatus.Delivered:
                case LetterStatus.Archived:
                    if (RoleAccess.CanDeleteLetter(role)) BtnDelete.Visibility = Visibility.Visible;
                    break;
            }
        }

        #endregion

        #region Action Handlers

        /// <summary>
        /// Opens the editor modally over this dialog and reloads only when the editor returns true,
        /// so a cancelled edit costs no round trip.
        /// </summary>
        private void BtnEdit_Click(object sender, RoutedEventArgs e)
        {
            if (_letter == null) return;

            // Setting Owner keeps the editor centred on and modal to this dialog.
            var dialog = new LetterEditorDialog(_letterService, _letter) { Owner = this };
            if (dialog.ShowDialog() == true)
            {
                // LoadLetterAsync reports its own errors, so its task is discarded rather than
                // awaited in this synchronous handler.
                _ = LoadLetterAsync();
            }
        }

        /// <summary>
        /// Runs the whole print flow: options, printer dialog, clinic identity, endorsements,
        /// document build, printing, and finally recording the print. Any exception not caught by
        /// an inner step ends in a single error message.
        /// </summary>
        private async void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            if (_letter == null) return;

            try
            {
                // A null result means the user cancelled the options dialog, and nothing is
                // printed.
                var printOptions = LetterPrintOptionsDialog.Show(this);
                if (printOptions == null)
                    return;

                var dlg = new PrintDialog();
                // The chosen paper size is preset so the printer dialog opens with it selected.
                dlg.PrintTicket.PageMediaSize = new PageMediaSize(printOptions.PaperSize);

                if (dlg.ShowDialog() != true) return;

                // Applied again after the dialog closes, so the ticket sent to the printer carries
                // the size the page was laid out for, whatever was picked in the dialog.
                dlg.PrintTicket.PageMediaSize = new PageMediaSize(printOptions.PaperSize);

                // Get clinic info from settings and Clinic service
                var settingsService = App.Current.GetService<ISettingsService>();
                // Settings are loaded on the thread pool. With no settings service, settings stays
                // null and only clinic data and the default name are used.
                var settings = settingsService != null ? await Task.Run(() => settingsService.LoadAsync()) : null;

                // Try to get clinic info from the Clinic entity (more complete data)
                string clinicName = "", clinicAddress = "", clinicPhone = "", clinicEmail = "";
                // Stays null unless the clinic record supplies logo bytes. Settings offer no logo
                // fallback.
                byte[]? clinicLogo = null;
                // A failure reading the clinic record is swallowed; the empty strings then fall
                // through to the settings fallback below.
                try
                {
                    var clinicService = App.Current.GetService<IClinicService>();
                    var clinic = clinicService != null ? await clinicService.GetClinicAsync() : null;
                    if (clinic != null)
                    {
                        clinicName = clinic.Name ?? "";
                        clinicAddress = clinic.Address ?? "";
                        clinicPhone = clinic.Phone ?? "";
                        clinicEmail = clinic.Email ?? "";
                        clinicLogo = clinic.LogoData;
                    }
                }
                catch (Exception) { /* Fall back to settings */ }

                // Fall back to settings for empty fields; the Clinic model always has a
                // default name, so only use settings when that default name is still there.
                if (settings != null)
                {
                    // The settings name replaces the clinic name only when it is itself non-blank
                    // and differs from the default literal. For example, clinic "X" is kept; the
                    // default clinic name with settings "Y" becomes "Y"; the default name with a
                    // blank setting stays as the default.
                    if (string.IsNullOrWhiteSpace(clinicName) || clinicName == "کلینیک روانشناسی")
                    {
                        if (!string.IsNullOrWhiteSpace(settings.ClinicName) &&
                            settings.ClinicName != "کلینیک روانشناسی")
                            clinicName = settings.ClinicName;
                    }
                    // Address, phone and email each fall back to settings independently, and only
                    // when the clinic value is blank.
                    if (string.IsNullOrWhiteSpace(clinicAddress)) clinicAddress = settings.ClinicAddress ?? "";
                    if (string.IsNullOrWhiteSpace(clinicPhone)) clinicPhone = settings.ClinicPhone ?? "";
                    if (string.IsNullOrWhiteSpace(clinicEmail)) clinicEmail = settings.ClinicEmail ?? "";
                }

                // Guarantees a non-blank name for the letterhead and sign-off, even when neither
                // source had one.
                if (string.IsNullOrWhiteSpace(clinicName))
                    clinicName = "کلینیک روانشناسی";

                // Page sizes are in WPF device-independent units of 1/96 inch.
                double pageWidth, pageHeight;
                // A5 is 148 × 210 mm: 148 / 25.4 × 96 ≈ 559.37 and 210 / 25.4 × 96 ≈ 793.7. Every
                // other choice gets A4, 210 × 297 mm, which gives 793.7 × 1122.52.
                if (printOptions.PaperSize == PageMediaSizeName.ISOA5)
                {
                    pageWidth = 559.37;
                    pageHeight = 793.7;
                }
                else
                {
                    pageWidth = 793.7;
                    pageHeight = 1122.52;
                }

                // Stays null when the workflow cannot be read, and BuildLetterDocument then draws
                // no endorsement band.
                IReadOnlyList<LetterEndorsement>? endorsements = null;
                try
                {
                    var api = App.Current.GetService<IApiClient>();
                    var workflow = await api.GetLetterWorkflowAsync(_letter.Id);
                    // Only the endorsements are taken from the workflow; its other data is not
                    // used for printing.
                    endorsements = workflow.Endorsements;
                }
                catch (Exception)
                {
                    // A network slip must not silently print the letter without its
                    // colleagues' endorsements.
                    ClinicManager.App.Services.ToastService.Warning(
                        "امضاها و یادداشت های همکاران خوانده نشد؛ نامه بدون آنها چاپ می شود.");
                }

                // The attachment count prefers the list fetched at load time and falls back to the
                // count stored on the letter. For example, an empty fetched list with
                // AttachmentCount 2 prints two attachments.
                var doc = BuildLetterDocument(_letter, clinicName, clinicAddress, clinicPhone,
                    clinicEmail, pageWidth, pageHeight, clinicLogo, printOptions.IncludeLetterhead,
                    _attachments.Count > 0 ? _attachments.Count : _letter.AttachmentCount,
                    endorsements);
                // Sends the single-page document to the printer chosen in the dialog. The letter
                // title forms the job description.
                dlg.PrintDocument(doc.DocumentPaginator, $"نامه - {_letter.Title}");

                // The print is recorded in the letter's history.
                // A failed record must not undo a genuine print - the sheet is already out.
                bool printRecorded = true;
                try
                {
                    var api = App.Current.GetService<IApiClient>();
                    if (api != null)
                        await api.MarkLetterPrintedAsync(_letter.Id);
                }
                catch (Exception)
                {
                    // Only a thrown exception marks the record as failed. The print itself is not
                    // repeated or rolled back.
                    printRecorded = false;
                }

                // Success and partial success get different toasts, so the user knows whether the
                // history was updated.
                if (printRecorded)
                    ClinicManager.App.Services.ToastService.Success("نامه چاپ شد و در تاریخچه ثبت گردید.");
                else
                    ClinicManager.App.Services.ToastService.Warning(
                        "نامه چاپ شد، ولی ثبت خودکار چاپ در تاریخچه انجام نشد. " +
                        "اتصال اینترنت را بررسی کنید و بار بعد دوباره تلاش کنید.");
            }
            catch (Exception ex)
            {
                // Covers failures in options, printing, settings or building the document. Once
                // this branch is reached, nothing is recorded in the history.
                MessageDialog.ShowError($"خطا در چاپ: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds the printable letter document.
        ///
        /// Composition (top -> bottom):
        ///   1. Clinic letterhead -- name, subtitle, contact lines, logo -- over a double rule.
        ///   2. Metadata strip: letter number / date / attachments, in separate columns so
        ///      nothing overlaps regardless of length.
        ///   3. Title, recipient block, body, sign-off, endorsements and a signature line.
        ///
        /// Without a letterhead the letter is set lower and narrower to fit preprinted paper.
        /// </summary>
        public static FixedDocument BuildLetterDocument(
            Letter _letter, string clinicName, string clinicAddress, string clinicPhone,
            string clinicEmail, double pageWidth, double pageHeight, byte[]? clinicLogo = null,
            bool includeLetterhead = true, int attachmentCount = 0,
            IReadOnlyList<LetterEndorsement>? endorsements = null)
        {
            // ---- Palette: one ink, one muted, one accent -- no decorative colour ---------
            var ink = Rgb("#16232E");          // Slate 950
            // Colours are parsed from hex once per build and wrapped in new brushes at each use.
            var muted = Rgb("#6B7C8C");        // Slate 500
            var accent = Rgb("#0069A8");       // Lapis accent
            var accentDark = Rgb("#00456E");   // Lapis 900
            var hairline = Rgb("#DCE4EB");     // Slate 200
            var hairlineSoft = Rgb("#B9C9D6"); // Slate 300
            var surface = Rgb("#F4F8FB");      // Slate 50

            // The comma-separated list is a WPF font fallback chain: the first installed family
            // that has the glyphs is used.
            var bodyFamily = new FontFamily("B Nazanin, IRANSans, Segoe UI");
            var titleFamily = new FontFamily("B Titr, B Nazanin, IRANSans, Segoe UI");

            // Side margin for the letter column. The page border is inset a little further.
            double sideMargin = includeLetterhead ? 74 : 132;

            // Vertical origin of the letter column. With a letterhead the band takes the
            // top of the page; without one the letter starts below the preprinted space.
            double topMargin = includeLetterhead ? 56 : 170;
            // The bottom margin bounds the body height and the lowest position of the sign-off
            // block.
            double bottomMargin = includeLetterhead ? 118 : 150;

            // Example: A4 with letterhead gives 793.7 − 2 × 74 = 645.7 units; without it, 793.7 −
            // 2 × 132 = 529.7.
            double contentWidth = pageWidth - (sideMargin * 2);

            var doc = new FixedDocument();
            // The paginator's page size must match the FixedPage, or the printer would scale or
            // crop the single page.
            doc.DocumentPaginator.PageSize = new Size(pageWidth, pageHeight);

            // A white background keeps the page opaque on the print path.
            var page = new FixedPage { Width = pageWidth, Height = pageHeight, Background = Brushes.White };
            // Left-to-right at page level keeps Canvas.Left measured from the physical left edge.
            // Each text block sets right-to-left itself for Persian text.
            page.FlowDirection = FlowDirection.LeftToRight;

            // All elements are placed absolutely on this canvas, and the vertical cursor y tracks
            // where the next block goes.
            var canvas = new Canvas
            {
                Width = pageWidth, Height = pageHeight,
                FlowDirection = FlowDirection.LeftToRight
            };

            // Running vertical cursor. Each block advances it by its measured height plus spacing.
            double y = topMargin;

            if (includeLetterhead)
            {
                // ---- Page border ----------------------------------------------------
                canvas.Children.Add(Positioned(new Rectangle
                {
                    Width = pageWidth - 84, Height = pageHeight - 84,
                    Stroke = new SolidColorBrush(hairlineSoft), StrokeThickness = 1.1,
                    RadiusX = 3, RadiusY = 3
                }, 42, 42));

                // ---- Letterhead band ------------------------------------------------
                // An accented bar above a quiet panel.
                const double bandHeight = 78;

                // The accent bar is right-aligned to the border's right edge. On A4 its width is
                // 709.7 × 0.42 ≈ 298.07, placed at x ≈ 793.7 − 42 − 298.07 = 453.63.
                canvas.Children.Add(Positioned(new Rectangle
                {
                    Width = (pageWidth - 84) * 0.42, Height = 5,
                    Fill = new SolidColorBrush(accent), RadiusX = 2.5, RadiusY = 2.5
                }, pageWidth - 42 - ((pageWidth - 84) * 0.42), 42));

                // The panel starts one unit inside the border at 43. Its height, topMargin + 78 −
                // 43 = 91, ends it at 134, the same line where the hairline rule is drawn below.
                canvas.Children.Add(Positioned(new Rectangle
                {
                    Width = pageWidth - 84 - 2, Height = (topMargin + bandHeight - 43),
                    Fill = new SolidColorBrush(surface), RadiusX = 2, RadiusY = 2
                }, 43, 43));

                // ---- Logo and clinic identity, one visual unit ----------------------
                double identityLeft = y;
                // identityTop holds the horizontal room the logo takes from the right of the
                // content column, including the gap after it. It is 0 when there is no logo.
                double identityTop = 0;

                if (clinicLogo != null && clinicLogo.Length > 0)
                {
                    try
                    {
                        var logoBitmap = new BitmapImage();
                        using (var ms = new MemoryStream(clinicLogo))
                        {
                            logoBitmap.BeginInit();
                            // OnLoad decodes the whole image during EndInit, so the MemoryStream
                            // can be disposed when the using block ends.
                            logoBitmap.CacheOption = BitmapCacheOption.OnLoad;
                            logoBitmap.StreamSource = ms;
                            logoBitmap.EndInit();
                            // Freezing makes the bitmap read-only and usable outside the thread
                            // that created it.
                            logoBitmap.Freeze();
                        }

                        // A zero pixel height would divide by zero, so a square ratio of 1 is
                        // assumed in that case.
                        double ratio = logoBitmap.PixelHeight > 0
                            ? (double)logoBitmap.PixelWidth / logoBitmap.PixelHeight : 1;
                        double logoHeight = 62;
                        // The height is fixed at 62 and the width follows the aspect ratio. A 200
                        // × 100 pixel logo gives a width of 124.
                        double logoWidth = logoHeight * ratio;
                        identityTop = logoWidth;

                        // The logo's right edge sits on the right content margin. Its top is the
                        // band origin.
                        canvas.Children.Add(Positioned(new System.Windows.Controls.Image
                        {
                            Source = logoBitmap, Width = logoWidth, Height = logoHeight,
                            Stretch = Stretch.Uniform,
                            FlowDirection = FlowDirection.LeftToRight
                        }, pageWidth - sideMargin - logoWidth, identityLeft));

                        // With the 124-wide logo above, identityTop becomes 142.
                        identityTop += 18; // keep a gap between the logo and the identity block
                    }
                    catch
                    {
                        // A logo that cannot be decoded is dropped, and the name takes the space
                        // the logo would have used.
                        identityTop = 0;
                    }
                }

                // Reserves 190 on the left for the contact column. With the 142 logo offset on A4:
                // 645.7 − 142 − 190 = 313.7.
                double identityWidth = contentWidth - identityTop - 190;
                // Example: a logo 310 wide leaves 645.7 − 328 − 190 = 127.7, which is below 150,
                // so the width becomes 645.7 − 328 = 317.7 and extends to the left margin.
                if (identityWidth < 150) identityWidth = contentWidth - identityTop; // logo did not fit; give the name the band

                var nameText = new TextBlock
                {
                    Text = ClinicManager.App.Helpers.PersianTypography.Normalize(clinicName),
                    FontFamily = titleFamily, FontSize = 21, FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(accentDark),
                    Width = identityWidth, FlowDirection = FlowDirection.RightToLeft,
                    TextWrapping = TextWrapping.Wrap, LineHeight = 30
                };
                // Measured now so its wrapped height can place the subtitle beneath it.
                nameText.Measure(new Size(identityWidth, double.PositiveInfinity));
                // Right-aligned just left of the logo. With the 313.7 example: 793.7 − 74 − 142 −
                // 313.7 = 264.
                canvas.Children.Add(Positioned(nameText,
                    pageWidth - sideMargin - identityTop - identityWidth,
                    identityLeft + 6));

                var subtitleText = new TextBlock
                {
                    Text = "مرکز خدمات روان شناسی و مشاوره",
                    FontFamily = bodyFamily, FontSize = 10.5,
                    Foreground = new SolidColorBrush(muted),
                    Width = identityWidth, FlowDirection = FlowDirection.RightToLeft
                };
                // The subtitle is measured for consistency, but its own height is not used for any
                // later placement.
                subtitleText.Measure(new Size(identityWidth, double.PositiveInfinity));
                // Goes under the name: at least 30 units below the name's top, plus 2, so a
                // one-line name still leaves a steady gap.
                canvas.Children.Add(Positioned(subtitleText,
                    pageWidth - sideMargin - identityTop - identityWidth,
                    identityLeft + 6 + Math.Max(nameText.DesiredSize.Height, 30) + 2));

                // Contact lines on the left of the band, under the accent bar.
                var contact = new List<string>();
                // Phone and email are optional and shown one per line. The address appears only in
                // the footer.
                if (!string.IsNullOrWhiteSpace(clinicPhone)) contact.Add("تلفن: " + clinicPhone);
                if (!string.IsNullOrWhiteSpace(clinicEmail)) contact.Add(clinicEmail);

                if (contact.Count > 0)
                {
                    // Under right-to-left flow, TextAlignment.Right aligns to the physical left,
                    // so the lines hug the left margin where the block is placed.
                    var contactText = new TextBlock
                    {
                        Text = string.Join("\n", contact),
                        FontFamily = bodyFamily, FontSize = 10.5,
                        Foreground = new SolidColorBrush(muted),
                        Width = 190, LineHeight = 17,
                        TextAlignment = TextAlignment.Right,
                        FlowDirection = FlowDirection.RightToLeft
                    };
                    canvas.Children.Add(Positioned(contactText, sideMargin, identityLeft + 10));
                }

                // Hairline under the band, closing it off before the metadata strip.
                y = identityLeft + 78;
                // The rules share the panel's one-unit inset inside the border, so they span
                // exactly the panel's width.
                double ruleInset = 43;
                double ruleWidth = pageWidth - 84 - 2;

                canvas.Children.Add(Positioned(new Rectangle
                {
                    Width = ruleWidth, Height = 1,
                    Fill = new SolidColorBrush(hairline)
                }, ruleInset, y));

                // The 2.6-high accent segment starts 0.8 above the hairline and covers its right
                // third. ruleWidth 707.7 × 0.34 ≈ 240.6.
                canvas.Children.Add(Positioned(new Rectangle
                {
                    Width = ruleWidth * 0.34, Height = 2.6,
                    Fill = new SolidColorBrush(accent)
                }, ruleInset + ruleWidth - (ruleWidth * 0.34), y - 0.8));

                // A second, thinner hairline 4 units lower forms the double rule under the
                // letterhead.
                canvas.Children.Add(Positioned(new Rectangle
                {
                    Width = ruleWidth, Height = 0.8,
                    Fill = new SolidColorBrush(hairline)
                }, ruleInset, y + 4));

                y += 20;

                // ---- Metadata strip: three equal columns ----------------------------
                string dateStr = PersianCalendarHelper.FormatShortDate(_letter.Date ?? _letter.CreatedAt);
                const double metaSize = 10.5;
                // The count is rendered with Persian digits, for example "3" becomes "۳"; a count
                // of zero or less gets the "none" wording.
                string attachmentText = attachmentCount > 0
                    ? $"دارد — {PersianCalendarHelper.ToPersianDigits(attachmentCount.ToString())} فایل"
                    : "ندارد";

                // The number cell sits on the right margin, for example x = 793.7 − 74 − 150 =
                // 569.7 on A4.
                canvas.Children.Add(Positioned(MetaCell("شماره",
                    string.IsNullOrWhiteSpace(_letter.LetterNumber) ? "—" : _letter.LetterNumber!,
                    bodyFamily, ink, muted, metaSize, 150),
                    pageWidth - sideMargin - 150, y));

                // The date cell is centred in the content column: 74 + (645.7 − 150) / 2 ≈ 321.85.
                canvas.Children.Add(Positioned(MetaCell("تاریخ", dateStr,
                    bodyFamily, ink, muted, metaSize, 150),
                    sideMargin + ((contentWidth - 150) / 2), y));

                // alignLeft makes the attachment text hug the left margin, mirroring the number
                // cell on the right.
                canvas.Children.Add(Positioned(MetaCell("پیوست", attachmentText,
                    bodyFamily, ink, muted, metaSize, 150, alignLeft: true),
                    sideMargin, y));

                // Moves past the single-line strip. With a letterhead on A4 the title starts at
                // 134 + 20 + 30 = 184.
                y += 30;
            }

            // ---- Title ----------------------------------------------------------------
            // The title wraps to as many lines as it needs; the recipient block follows it.
            var titleText = new TextBlock
            {
                Text = ClinicManager.App.Helpers.PersianTypography.Normalize(_letter.Title ?? ""),
                FontFamily = titleFamily, FontSize = 15, FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(accentDark),
                Width = contentWidth, TextAlignment = TextAlignment.Center,
                FlowDirection = FlowDirection.RightToLeft,
                TextWrapping = TextWrapping.Wrap, LineHeight = 26
            };
            // Measured with unbounded height, so a long title wraps freely and pushes everything
            // below it down.
            titleText.Measure(new Size(contentWidth, double.PositiveInfinity));
            canvas.Children.Add(Positioned(titleText, sideMargin, y));
            // Reserves at least 24 even for an empty title, plus 18 of spacing.
            y += Math.Max(titleText.DesiredSize.Height, 24) + 18;

            // ---- Recipient block ------------------------------------------------------
            if (!string.IsNullOrWhiteSpace(_letter.RecipientName))
            {
                var recText = new TextBlock
                {
                    Text = ClinicManager.App.Helpers.PersianTypography.Normalize(_letter.RecipientName),
                    FontFamily = bodyFamily, FontSize = 14, FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(ink),
                    Width = contentWidth, FlowDirection = FlowDirection.RightToLeft,
                    TextWrapping = TextWrapping.Wrap
                };
                recText.Measure(new Size(contentWidth, double.PositiveInfinity));
                canvas.Children.Add(Positioned(recText, sideMargin, y));
                // At least 22 is reserved per recipient block, even if the measured height is
                // smaller.
                y += Math.Max(recText.DesiredSize.Height, 22);

                if (!string.IsNullOrWhiteSpace(_letter.RecipientOrganization))
                {
                    var orgText = new TextBlock
                    {
                        Text = ClinicManager.App.Helpers.PersianTypography.Normalize(_letter.RecipientOrganization),
                        FontFamily = bodyFamily, FontSize = 12, Foreground = new SolidColorBrush(muted),
                        Width = contentWidth, FlowDirection = FlowDirection.RightToLeft,
                        TextWrapping = TextWrapping.Wrap
                    };
                    orgText.Measure(new Size(contentWidth, double.PositiveInfinity));
                    canvas.Children.Add(Positioned(orgText, sideMargin, y + 2));
                    // The 2-unit offset matches the placement above, so the cursor ends under the
                    // organization line.
                    y += Math.Max(orgText.DesiredSize.Height, 18) + 2;
                }

                // Spacing between the recipient block and the greeting or body.
                y += 12;
            }

            // ---- Body -----------------------------------------------------------------
            // A salutation already at the start of the body is not repeated.
            string body = ClinicManager.App.Helpers.PersianTypography.Normalize(_letter.Body ?? "");
            // The generated greeting is added only when the normalized body's first line does not
            // already open with a salutation.
            if (!StartsWithSalutation(body))
            {
                var greetText = new TextBlock
                {
                    Text = "با سلام و احترام",
                    FontFamily = bodyFamily, FontSize = 14, Foreground = new SolidColorBrush(ink),
                    Width = contentWidth, FlowDirection = FlowDirection.RightToLeft
                };
                canvas.Children.Add(Positioned(greetText, sideMargin, y));
                // A fixed 30 is reserved for the greeting line, matching the body's line height.
                y += 30;
            }

            // ---- Sign-off -------------------------------------------------------------
            string senderName = !string.IsNullOrWhiteSpace(_letter.SenderName) ? _letter.SenderName! : clinicName;
            var signLines = new List<string> { "با تشکر", ClinicManager.App.Helpers.PersianTypography.Normalize(senderName) };
            if (!string.IsNullOrWhiteSpace(_letter.SenderTitle)) signLines.Add(ClinicManager.App.Helpers.PersianTypography.Normalize(_letter.SenderTitle!));
            // The clinic name is appended once, unless it is already present. With no sender it is
            // already the second line, so it is not repeated.
            if (!signLines.Contains(ClinicManager.App.Helpers.PersianTypography.Normalize(clinicName))) signLines.Add(ClinicManager.App.Helpers.PersianTypography.Normalize(clinicName));

            var signText = new TextBlock
            {
                Text = string.Join("\n", signLines),
                FontFamily = bodyFamily, FontSize = 13, Foreground = new SolidColorBrush(ink),
                Width = 260, LineHeight = 22, TextAlignment = TextAlignment.Center,
                FlowDirection = FlowDirection.RightToLeft, TextWrapping = TextWrapping.Wrap
            };
            // Measured before the body is laid out, because the body's maximum height depends on
            // this block's height.
            signText.Measure(new Size(260, double.PositiveInfinity));
            double signBlockHeight = signText.DesiredSize.Height;

            // ---- Body -----------------------------------------------------------------
            // A long letter must not run into the footer. Cap its height to the room that
            // is left, and let it tell us where it actually ended so the sign-off and seal
            // are placed under the TEXT rather than at a position chosen before it was set.
            double bodyMaxHeight = pageHeight - y - signBlockHeight - bottomMargin - 46;
            // A floor of 80 keeps at least a few lines of body, even when the title and recipient
            // have used most of the page.
            if (bodyMaxHeight < 80) bodyMaxHeight = 80;

            var bodyText = new TextBlock
            {
                Text = body,
                FontFamily = bodyFamily, FontSize = 14, Foreground = new SolidColorBrush(ink),
                TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Justify,
                LineHeight = 30, Width = contentWidth,
                FlowDirection = FlowDirection.RightToLeft,
                MaxHeight = bodyMaxHeight
            };
            // Measured within the cap. DesiredSize.Height is the height actually used, up to
            // bodyMaxHeight; text beyond it is not shown on the page.
            bodyText.Measure(new Size(contentWidth, bodyMaxHeight));
            canvas.Children.Add(Positioned(bodyText, sideMargin, y));
            // The sign-off goes 34 units below where the body ended.
            y += bodyText.DesiredSize.Height + 34;

            // Signature block sits just under the body text, but never below the footer line.
            double signTop = Math.Min(y, pageHeight - bottomMargin - signBlockHeight);
            // The 260-wide block is placed at the left margin.
            canvas.Children.Add(Positioned(signText, sideMargin, signTop));

            // ---- Endorsements + signature band (optional) -------------------------------
            // Every colleague who endorsed the letter is printed with their note and
            // signature below the sign-off.
            if (endorsements != null && endorsements.Count > 0)
            {
                // The band starts 40 units below the sign-off with a letterhead and 30 without.
                double bandTop = signTop + signBlockHeight + (includeLetterhead ? 40 : 30);
                // With a letterhead the band is limited to 104 units above the page bottom, which
                // clears the footer rule at pageHeight − 92.
                double footerTop = pageHeight - (includeLetterhead ? 104 : bottomMargin);
                AppendEndorsementBand(
                    canvas, endorsements, sideMargin, contentWidth,
                    bandTop, footerTop,
                    bodyFamily, ink, muted, hairline);
            }

            // ---- Seal + signature scaffolding ----------------------------------------
            if (includeLetterhead)
            {
                // The line is drawn only when there are no endorsements, because the band already
                // shows names and signatures.
                if (endorsements == null || endorsements.Count == 0)
                {
                    // A hairline where the seal/signature would go. Dropped when the
                    // endorsement band already carries the printed names.
                    canvas.Children.Add(Positioned(new Rectangle
                    {
                        Width = 150, Height = 1, Fill = new SolidColorBrush(hairline)
                    }, sideMargin, signTop + signBlockHeight + 26));
                }
            }

            // ---- Footer ---------------------------------------------------------------
            if (includeLetterhead)
            {
                // On A4 the footer rule sits at 1122.52 − 92 = 1030.52, below the lowest sign-off
                // position of 916.52.
                double footerTop = pageHeight - 92;

                canvas.Children.Add(Positioned(new Rectangle
                {
                    Width = contentWidth, Height = 1, Fill = new SolidColorBrush(hairline)
                }, sideMargin, footerTop));

                var footerLines = new List<string>();
                // The address alone fills the footer; phone and email appear here only when there
                // is no address, since they are already in the band at the top.
                if (!string.IsNullOrWhiteSpace(clinicAddress)) footerLines.Add(clinicAddress);
                else
                {
                    if (!string.IsNullOrWhiteSpace(clinicPhone)) footerLines.Add("تلفن: " + clinicPhone);
                    if (!string.IsNullOrWhiteSpace(clinicEmail)) footerLines.Add(clinicEmail);
                }

                if (footerLines.Count > 0)
                {
                    // Items are joined with a spaced bullet and wrap centred within the content
                    // width.
                    var footerContact = new TextBlock
                    {
                        Text = string.Join("   •   ", footerLines),
                        FontFamily = bodyFamily, FontSize = 10, Foreground = new SolidColorBrush(muted),
                        Width = contentWidth, TextAlignment = TextAlignment.Center,
                        FlowDirection = FlowDirection.RightToLeft,
                        TextWrapping = TextWrapping.Wrap, LineHeight = 16
                    };
                    canvas.Children.Add(Positioned(footerContact, sideMargin, footerTop + 12));
                }

                // Mirrors the top accent bar: same width, but on the left and 5 units above the
                // bottom border line.
                canvas.Children.Add(Positioned(new Rectangle
                {
                    Width = (pageWidth - 84) * 0.42, Height = 5,
                    Fill = new SolidColorBrush(accent), RadiusX = 2.5, RadiusY = 2.5
                }, 42, pageHeight - 42 - 5));
            }

            // ---- Materialise ----------------------------------------------------------
            page.Children.Add(canvas);
            // Measure, Arrange and UpdateLayout lay out the canvas at full page size before
            // printing, so each element prints where the Canvas coordinates put it.
            page.Measure(new Size(pageWidth, pageHeight));
            page.Arrange(new Rect(0, 0, pageWidth, pageHeight));
            page.UpdateLayout();

            var pageContent = new PageContent();
            ((IAddChild)pageContent).AddChild(page);
            doc.Pages.Add(pageContent);
            // The document always holds exactly one page; nothing flows onto a second page.
            return doc;
        }

        /// <summary>
        /// Accepts any string ColorConverter understands. An invalid one throws, and every caller
        /// here passes fixed hex values.
        /// </summary>
        private static Color Rgb(string hex) => (Color)ColorConverter.ConvertFromString(hex);

        /// <summary>
        /// Sets the Canvas attached position and returns the same element, so a create-and-place
        /// can be written as one expression inside Children.Add.
        /// </summary>
        private static T Positioned<T>(T element, double left, double top)
            where T : UIElement
        {
            Canvas.SetLeft(element, left);
            Canvas.SetTop(element, top);
            return element;
        }

        /// <summary>
        /// One cell of the metadata strip: a small muted label followed by its value.
        /// </summary>
        private static TextBlock MetaCell(
            string label, string value, FontFamily font, Color ink, Color muted,
            double size, double width, bool alignLeft = false)
        {
            // Under right-to-left flow, TextAlignment.Left aligns to the physical right, and Right
            // to the physical left. alignLeft therefore sends the cell to the left edge.
            var text = new TextBlock
            {
                FontFamily = font, FontSize = size, Width = width,
                FlowDirection = FlowDirection.RightToLeft,
                TextAlignment = alignLeft ? TextAlignment.Right : TextAlignment.Left
            };
            // Label and value are two runs in one TextBlock, so they wrap together and keep their
            // own colours.
            text.Inlines.Add(new Run(label + ": ") { Foreground = new SolidColorBrush(muted) });
            text.Inlines.Add(new Run(value) { Foreground = new SolidColorBrush(ink) });
            return text;
        }

        /// <summary>
        /// True when the body already opens with its own salutation. The writer's wording is
        /// kept and simply not doubled up with a generated greeting.
        /// </summary>
        private static bool StartsWithSalutation(string text)
        {
            // An empty or blank body has no salutation, so the generated greeting is added.
            if (string.IsNullOrWhiteSpace(text)) return false;

            string opening = text.TrimStart();
            // Only the first line is checked. After TrimStart the first character is never
            // whitespace, so a newline found here is at index 1 or later.
            int newline = opening.IndexOf('\n');
            if (newline > 0) opening = opening.Substring(0, newline);
            // The final Trim removes a trailing carriage return left by CRLF line endings.
            opening = opening.Trim();

            // The check is an ordinal prefix test against a fixed list of Persian openings. Any
            // other wording, or a salutation placed later in the line, does not count.
            return opening.StartsWith("با سلام", StringComparison.Ordinal)
                || opening.StartsWith("سلام", StringComparison.Ordinal)
                || opening.StartsWith("با عرض سلام", StringComparison.Ordinal)
                || opening.StartsWith("با درود", StringComparison.Ordinal)
                || opening.StartsWith("درود", StringComparison.Ordinal);
        }

        /// <summary>
        /// Marks the letter as sent with in-person delivery and no further detail, then reloads so
        /// the status and buttons reflect the change.
        /// </summary>
        private async void BtnSend_Click(object sender, RoutedEventArgs e)
        {
            if (_letter == null) return;

            try
            {
                // The letter is reloaded only if the service call succeeds; on failure the current
                // view is kept and the error is shown.
                await _letterService.MarkAsSentAsync(_letter.Id, DeliveryMethod.InPerson, null);
                await LoadLetterAsync();
                // The toast comes after the reload, which catches its own errors, so it appears
                // even if the refresh fails.
                ClinicManager.App.Services.ToastService.Success("نامه با موفقیت ارسال شد.");
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError($"خطا: {ex.Message}");
            }
        }

        private async void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (_letter == null) return;

            // The letter title appears in the confirmation. Without a title a fixed phrase is used
            // in its place.
            if (!ConfirmDialog.ShowDelete(_letter.Title ?? "این نامه", this))
                return;

            try
            {
                // Deletes by _letterId and closes the dialog only after the server accepts the
                // deletion.
                await _letterService.DeleteLetterAsync(_letterId);
                this.Close();
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError($"خطا: {ex.Message}");
            }
        }

        #endregion

        #region Tabs

        private void Tab_Click(object sender, RoutedEventArgs e)
        {
            // Each tab button carries its panel name in Tag, which must match one of the names
            // handled in SwitchTab.
            if (sender is Button btn && btn.Tag is string tabName)
            {
                SwitchTab(tabName);
            }
        }

        /// <summary>
        /// Shows one panel and restyles all three tab buttons. The History and Workflow tabs fetch
        /// fresh data each time they are selected.
        /// </summary>
        private async void SwitchTab(string tabName)
        {
            _activeTab = tabName;

            // Hide all panels
            PanelContent.Visibility = Visibility.Collapsed;
            // All panels are hidden first, so an unknown tab name leaves none of them visible.
            PanelHistory.Visibility = Visibility.Collapsed;
            PanelWorkflow.Visibility = Visibility.Collapsed;

            // Style Tab Buttons
            var tabs = new[] { TabContent, TabHistory, TabWorkflow };
            // New brushes are created on every switch; they are not shared or frozen.
            var activeColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#059669"));
            var inactiveColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#546E7A"));

            foreach (var tab in tabs)
            {
                // Applying the template makes sure the element named "border" exists before
                // FindName is called, even for a button not yet rendered.
                tab.ApplyTemplate();
                // Buttons whose template has no element named "border" are left unstyled.
                if (tab.Template.FindName("border", tab) is Border b)
                {
                    // Compares the button's Tag with the requested tab name; only the matching tab
                    // gets the coloured underline.
                    bool isActive = tab.Tag?.ToString() == tabName;
                    b.BorderBrush = isActive ? activeColor : System.Windows.Media.Brushes.Transparent;
                    if (b.Child is ContentPresenter cp)
                    {
                        // Foreground and weight are set as inherited TextBlock properties on the
                        // presenter, so the button's text picks them up.
                        cp.SetValue(TextBlock.ForegroundProperty, isActive ? activeColor : inactiveColor);
                        cp.SetValue(TextBlock.FontWeightProperty, isActive ? FontWeights.SemiBold : FontWeights.Normal);
                    }
                }
            }

            // Show active panel
            switch (tabName)
            {
                case "Content":
                    PanelContent.Visibility = Visibility.Visible;
                    break;
                case "History":
                    PanelHistory.Visibility = Visibility.Visible;
                    // The history is re-read on every visit, so changes made in the workflow tab
                    // appear here as well.
                    await LoadHistoryAsync();
                    break;
                case "Workflow":
                    PanelWorkflow.Visibility = Visibility.Visible;
                    // Re-reads the workflow and re-renders it. The colleague list is fetched only
                    // on the first successful visit.
                    await LoadWorkflowAsync();
                    break;
            }
        }

        private async System.Threading.Tasks.Task LoadHistoryAsync()
        {
            try
            {
                // A failure leaves the previous ItemsSource in place, so an earlier list stays
                // visible.
                var history = await _letterService.GetLetterHistoryAsync(_letterId);
                HistoryList.ItemsSource = history;
            }
            catch (Exception)
            {
                // Silently handle - history tab is optional
            }
        }

        #endregion

        #region Header Drag & Close

        /// <summary>
        /// DragMove is valid only while the left button is down; the check keeps the call in that
        /// state.
        /// </summary>
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        /// <summary>
        /// Closing through this handler discards no pending work; a running async load simply
        /// finishes against the closed window.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e) => this.Close();

        #endregion

        #region Print: Bracketed Endorsements And Signature Band

        /// <summary>
        /// Lines up the endorsers in a band of two columns: each one's printed note above,
        /// and below it the drawn signature with the endorser's name and title. At most
        /// four endorsers are shown.
        ///
        /// Returns the bottom of the band, so the caller knows where the band ended.
        /// </summary>
        internal static double AppendEndorsementBand(
            Canvas canvas,
            IReadOnlyList<LetterEndorsement> endorsements,
            double left, double contentWidth,
            double bandTop, double bandBottom,
            FontFamily body, Color ink, Color muted, Color hairline)
        {
            // At most four endorsers fit the page: two per row, two rows, in chain order.
            var shown = endorsements
                .OrderBy(e => e.OrderIndex)
                .ThenBy(e => e.Id)
                .Take(4)
                .ToList();
            // An empty list returns the band's top, meaning no space was used.
            if (shown.Count == 0) return bandTop;

            // Despite its name this counts rows: 1–2 endorsers give 1 row, 3–4 give 2 rows.
            int columnCount = (int)Math.Ceiling(shown.Count / 2d);
            const int columnsPerRow = 2;
            const double columnGap = 16;
            const double borderMargin = 8;
            // A band narrower than 60 is treated as 60 when the row gap is worked out.
            double totalHeight = Math.Max(60, bandBottom - bandTop);
            // Two columns with a 16 gap: (645.7 − 16) / 2 ≈ 314.85 each on A4 with letterhead.
            double columnWidth = (contentWidth - (columnGap * (columnsPerRow - 1))) / columnsPerRow;

            // Keyed by the endorser's index, so endorsers without a printed note have no entry.
            var noteBorders = new Dictionary<int, Border>();
            var rowHeights = new double[columnCount];

            for (int i = 0; i < shown.Count; i++)
            {
                var endorsement = shown[i];
                // Blank notes get no box and add nothing to their row's note height.
                if (string.IsNullOrWhiteSpace(endorsement.PrintedNote)) continue;

                var note = new Border
                {
                    Padding = new Thickness(8, 5, 8, 5),
                    Width = columnWidth,
                    Child = new TextBlock
                    {
                        Text = ClinicManager.App.Helpers.PersianTypography.Normalize(endorsement.PrintedNote!),
                        FontFamily = body, FontSize = 10.5,
                        Foreground = new SolidColorBrush(ink),
                        TextWrapping = TextWrapping.Wrap,
                        TextAlignment = TextAlignment.Center,
                        LineHeight = 17,
                        FlowDirection = FlowDirection.RightToLeft
                    }
                };
                note.Measure(new Size(columnWidth, double.PositiveInfinity));
                noteBorders[i] = note;

                int row = i / columnsPerRow;
                // Each row's note height is its tallest note, so both boxes in a row line up with
                // the same signature baseline.
                rowHeights[row] = Math.Max(rowHeights[row], note.DesiredSize.Height);
            }

            // Each row holds the tallest note box, then the signature zone and name lines.
            // When the rows do not fit the band, the gap between them shrinks.
            var boxTop = new double[columnCount];
            var rowTotalHeight = new double[columnCount];
            for (int row = 0; row < columnCount; row++)
            {
                // The 8-unit gap under the note is only reserved when the row has at least one
                // note.
                double noteClearance = rowHeights[row] > 0 ? borderMargin : 0;
                // note box + margin + signature zone + name lines
                rowTotalHeight[row] = rowHeights[row] + noteClearance + 46 + 34;
            }

            double totalRowHeight = rowTotalHeight.Sum();
            int rowGapCount = Math.Max(0, columnCount - 1);
            var rowGap = 22d;
            // Example: two rows of 138 (276 total) in a 260 band overflow, so the gap shrinks from
            // 22 to max(6, (260 − 276) / 1) = 6. The rows may then run past the band's bottom.
            if (totalRowHeight + (rowGapCount * rowGap) > totalHeight && rowGapCount > 0)
                rowGap = Math.Max(6, (totalHeight - totalRowHeight) / rowGapCount);

            // Each row starts below the previous row's full height plus the gap.
            double cursorTop = bandTop;
            for (int row = 0; row < columnCount; row++)
            {
                boxTop[row] = cursorTop;
                cursorTop += rowTotalHeight[row] + rowGap;
            }

            double bandUsedBottom = bandTop;
            for (int i = 0; i < shown.Count; i++)
            {
                var endorsement = shown[i];
                int row = i / columnsPerRow;
                int column = i % columnsPerRow;
                // Column 0 takes the right slot and column 1 the left, so the chain reads right to
                // left like the text.
                double slotLeft = left + contentWidth - columnWidth - (column * (columnWidth + columnGap));
                double rowTop = boxTop[row];

                // The note box is bottom-aligned within its row so every note sits right
                // above its signature.
                if (noteBorders.TryGetValue(i, out var note))
                {
                    // A shorter note is pushed down by the height difference, so its bottom meets
                    // the row's note line.
                    double noteTop = rowTop + Math.Max(0, rowHeights[row] - note.DesiredSize.Height);
                    canvas.Children.Add(Positioned(note, slotLeft, noteTop));
                }

                // The signature column starts below the row's note area, at the same height for
                // both slots of a row.
                double columnTop = rowTop + rowHeights[row] + (rowHeights[row] > 0 ? borderMargin : 0);

                var column2 = new StackPanel
                {
                    Width = columnWidth, FlowDirection = FlowDirection.RightToLeft
                };
                // A fixed 46-high zone keeps the name lines aligned whether or not a signature
                // image exists.
                var signatureZone = new Grid { Height = 46, Margin = new Thickness(0, 0, 0, 2) };
                if (!string.IsNullOrWhiteSpace(endorsement.SignatureData))
                {
                    // An undecodable signature leaves the zone empty rather than failing the
                    // print.
                    var image = TryDecodeSignature(endorsement.SignatureData!);
                    if (image != null)
                    {
                        // Uniform stretch fits the signature inside the zone without distortion,
                        // bottom-aligned so it sits on the name.
                        signatureZone.Children.Add(new Image
                        {
                            Source = image,
                            Stretch = Stretch.Uniform,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Bottom
                        });
                    }
                }

                column2.Children.Add(signatureZone);
                column2.Children.Add(new TextBlock
                {
                    Text = ClinicManager.App.Helpers.PersianTypography.Normalize(endorsement.UserName),
                    FontFamily = body, FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(ink),
                    TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
                    FlowDirection = FlowDirection.RightToLeft
                });
                if (!string.IsNullOrWhiteSpace(endorsement.UserTitle))
                    column2.Children.Add(new TextBlock
                    {
                        Text = ClinicManager.App.Helpers.PersianTypography.Normalize(endorsement.UserTitle!),
                        FontFamily = body, FontSize = 10,
                        Foreground = new SolidColorBrush(muted),
                        TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
                        FlowDirection = FlowDirection.RightToLeft
                    });

                // Added before measuring; the measurement below only gives the height for the
                // band's bottom.
                canvas.Children.Add(Positioned(column2, slotLeft, columnTop));
                column2.Measure(new Size(columnWidth, double.PositiveInfinity));
                // Tracks the lowest point actually drawn across all columns.
                bandUsedBottom = Math.Max(bandUsedBottom, columnTop + column2.DesiredSize.Height);
            }

            // Returns the actual bottom of the band as measured.
            return bandUsedBottom;
        }

        /// <summary>
        /// Builds an <see cref="ImageSource"/> from a drawn signature.
        ///
        /// A signature is stored as a <c>data:image/png;base64,...</c> URL. Returns null
        /// when the text is not such a URL or cannot be decoded.
        /// </summary>
        public static BitmapImage? TryDecodeSignature(string dataUrl)
        {
            try
            {
                // Everything before "base64," is ignored, so the media type in the prefix is not
                // checked.
                int comma = dataUrl.IndexOf("base64,", StringComparison.Ordinal);
                if (comma < 0) return null;

                // Invalid base64 throws, and the catch turns that into null.
                byte[] bytes = Convert.FromBase64String(dataUrl[(comma + "base64,".Length)..]);

                using var memory = new MemoryStream(bytes);
                var image = new BitmapImage();
                image.BeginInit();
                // Loaded fully during EndInit, so disposing the stream afterwards leaves the image
                // intact.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = memory;
                image.EndInit();
                // Frozen so it can be shared between the print layout and data-bound lists.
                image.Freeze();
                return image;
            }
            catch
            {
                // Any decoding failure, including unsupported image data, ends here.
                return null;
            }
        }

        #endregion

        #region Workflow (Chakreh-e Nameh)

        /// <summary>
        /// The last workflow received from the server. It is replaced by every load and by every
        /// action's response, and RenderWorkflow reads only this field.
        /// </summary>
        private LetterWorkflow? _workflow;

        private async System.Threading.Tasks.Task LoadWorkflowAsync()
        {
            // A previous error is cleared before each attempt.
            WorkflowErrorText.Visibility = Visibility.Collapsed;
            try
            {
                var api = App.Current.GetService<IApiClient>();
                if (api == null) return;

                // The workflow is stored before the colleagues load, so a colleague failure, which
                // is swallowed, does not block rendering.
                _workflow = await api.GetLetterWorkflowAsync(_letterId);
                await LoadColleaguesAsync(api);
                RenderWorkflow();
            }
            catch (Exception)
            {
                WorkflowErrorText.Text = "خواندن گردش نامه ناموفق بود. اتصال را بررسی کنید و دوباره تلاش کنید.";
                WorkflowErrorText.Visibility = Visibility.Visible;
                // The action card is hidden on error, so no action can be taken against stale
                // workflow data.
                WorkflowActionCard.Visibility = Visibility.Collapsed;
            }
        }

        private async System.Threading.Tasks.Task LoadColleaguesAsync(IApiClient api)
        {
            // Loaded once per dialog. A failed load leaves ItemsSource null, so the next visit to
            // the tab tries again.
            if (ColleagueCombo.ItemsSource != null) return;

            try
            {
                var staff = await api.GetInternalLetterStaffAsync();
                // Each option shows "FullName — RoleLabel", or just the name when there is no role
                // label.
                ColleagueCombo.ItemsSource = staff
                    .Select(s => new ColleagueOption
                    {
                        Id = s.Id,
                        Display = string.IsNullOrWhiteSpace(s.RoleLabel) ? s.FullName : $"{s.FullName} — {s.RoleLabel}"
                    })
                    .ToList();
            }
            catch (Exception)
            {
                // The endorsement/sign panel still works without a colleague list; the user
                // only sees an empty dropdown, which is recoverable on retry.
            }
        }

        /// <summary>
        /// Fills the workflow panel from _workflow: the state line, endorsements, private notes and
        /// which actions are available.
        /// </summary>
        private void RenderWorkflow()
        {
            var w = _workflow;
            if (w == null) return;

            // Three states: a closed cycle (with the printer's name and date when known),
            // currently assigned to someone, or not yet forwarded.
            WorkflowStateText.Text = w.IsCompleted
                ? $"چرخه این نامه بسته شده است" +
                  (string.IsNullOrWhiteSpace(w.PrintedByName) ? "" : $" — چاپ توسط {w.PrintedByName}") +
                  (w.PrintedAt.HasValue ? $" ({PersianCalendarHelper.FormatShortDate(w.PrintedAt.Value)})" : "") +
                  "."
                : (!string.IsNullOrWhiteSpace(w.AssignedToName)
                    ? $"هم اکنون نزد {w.AssignedToName} است."
                    : "هنوز برای هیچ همکاری ارسال نشده است.");

            // Uses the same order as the printed band, so the screen and the paper list endorsers
            // in the same sequence. Unlike the print, this list has no limit of four.
            var endorsements = w.Endorsements
                .OrderBy(e => e.OrderIndex).ThenBy(e => e.Id)
                .Select(e => new EndorsementRow
                {
                    UserName = e.UserName,
                    UserTitle = e.UserTitle,
                    PrintedNote = e.PrintedNote,
                    SignatureImage = string.IsNullOrWhiteSpace(e.SignatureData) ? null : TryDecodeSignature(e.SignatureData)
                })
                .ToList();
            EndorsementList.ItemsSource = endorsements;
            // The empty-state text appears only when the list has no rows.
            NoEndorsementsText.Visibility = endorsements.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // Each header combines the author and a short Persian date, separated by a middle dot.
            var notes = w.PrivateNotes
                .Select(n => new PrivateNoteRow { Header = $"{n.UserName} · {PersianCalendarHelper.FormatShortDate(n.CreatedAt)}", Text = n.Text })
                .ToList();
            PrivateNoteList.ItemsSource = notes;
            PrivateNotesHeader.Visibility = notes.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

            // The action card and the read-only notice are mutually exclusive, both driven by
            // CanAct.
            WorkflowActionCard.Visibility = w.CanAct ? Visibility.Visible : Visibility.Collapsed;
            WorkflowReadOnlyText.Visibility = w.CanAct ? Visibility.Collapsed : Visibility.Visible;

            // Signing is only offered to someone who has a signature on file.
            SignOnSendCheck.Visibility = w.HasSignature ? Visibility.Visible : Visibility.Collapsed;
            BtnSignOnly.Visibility = w.HasSignature ? Visibility.Visible : Visibility.Collapsed;

            // When the printed blocks are full, the printed-note box is disabled and a hint
            // explains why.
            PrintedNoteBox.IsEnabled = !w.PrintedBlocksFull;
            PrintedNoteFullHint.Visibility = w.PrintedBlocksFull ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Shared runner for forward, sign and note actions. The buttons are disabled while the
        /// call runs, and on success the server's workflow is shown and the inputs are cleared.
        /// </summary>
        private async System.Threading.Tasks.Task RunWorkflowActionAsync(
            Func<IApiClient, System.Threading.Tasks.Task<LetterWorkflow>> action,
            string successMessage)
        {
            var api = App.Current.GetService<IApiClient>();
            // Without an API client the method returns before touching the buttons, so they stay
            // enabled.
            if (api == null) return;

            // Disabling all three blocks a second action from being sent while one is in flight.
            BtnForward.IsEnabled = false;
            BtnSignOnly.IsEnabled = false;
            BtnPrivateNoteOnly.IsEnabled = false;
            WorkflowErrorText.Visibility = Visibility.Collapsed;

            try
            {
                // The server's response becomes the new state, so no separate reload of the
                // workflow is needed.
                _workflow = await action(api);
                RenderWorkflow();

                // Inputs are cleared only after success; a failed action keeps the typed notes for
                // a retry.
                PrintedNoteBox.Text = "";
                PrivateNoteBox.Text = "";
                SignOnSendCheck.IsChecked = false;
                ColleagueCombo.SelectedItem = null;

                ClinicManager.App.Services.ToastService.Success(successMessage);

                // Reflect the pass-down in the history list, too.
                await LoadHistoryAsync();
            }
            catch (Exception ex)
            {
                // The server's exception message is shown in the error text, and the inputs are
                // kept.
                WorkflowErrorText.Text = ex.Message;
                WorkflowErrorText.Visibility = Visibility.Visible;
            }
            finally
            {
                // Re-enabled on every path. Their visibility still follows the last
                // RenderWorkflow.
                BtnForward.IsEnabled = true;
                BtnSignOnly.IsEnabled = true;
                BtnPrivateNoteOnly.IsEnabled = true;
            }
        }

        private async void BtnForward_Click(object sender, RoutedEventArgs e)
        {
            // Forwarding needs a selected colleague; without one an inline error is shown and
            // nothing is sent.
            if (ColleagueCombo.SelectedItem is not ColleagueOption target)
            {
                WorkflowErrorText.Text = "ابتدا همکار گیرنده را انتخاب کنید.";
                WorkflowErrorText.Visibility = Visibility.Visible;
                return;
            }

            // Blank notes are sent as null and non-blank ones are trimmed. The signature is
            // included only when the checkbox is explicitly checked.
            var request = new LetterForwardRequest
            {
                ToUserId = target.Id,
                Sign = SignOnSendCheck.IsChecked == true,
                PrintedNote = string.IsNullOrWhiteSpace(PrintedNoteBox.Text) ? null : PrintedNoteBox.Text.Trim(),
                PrivateNote = string.IsNullOrWhiteSpace(PrivateNoteBox.Text) ? null : PrivateNoteBox.Text.Trim()
            };

            await RunWorkflowActionAsync(api => api.ForwardLetterAsync(_letterId, request), "نامه برای همکار ارسال شد.");
        }

        private async void BtnSignOnly_Click(object sender, RoutedEventArgs e)
        {
            // Signs without forwarding; the button is only visible when the workflow reports a
            // signature on file.
            await RunWorkflowActionAsync(api => api.SignLetterAsync(_letterId), "نامه امضا شد.");
        }

        private async void BtnPrivateNoteOnly_Click(object sender, RoutedEventArgs e)
        {
            // A null text box becomes an empty string, which then fails the blank check below.
            var noteText = PrivateNoteBox.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(noteText))
            {
                WorkflowErrorText.Text = "متن یادداشت داخلی را بنویسید.";
                WorkflowErrorText.Visibility = Visibility.Visible;
                return;
            }

            // The trimmed text is captured before the call, so clearing the box on success does
            // not affect the sent note.
            await RunWorkflowActionAsync(api => api.AddLetterNoteAsync(_letterId, noteText, false), "یادداشت ثبت شد.");
        }

        /// <summary>
        /// Item type for the colleague combo box. Id is what forwarding sends, and Display is the
        /// visible text.
        /// </summary>
        private sealed class ColleagueOption
        {
            public int Id { get; init; }
            public string Display { get; init; } = string.Empty;
        }

        /// <summary>
        /// Row type for the endorsement list. The visibility properties are derived from the
        /// init-only values, so they are fixed once a row is created.
        /// </summary>
        private sealed class EndorsementRow
        {
            public string UserName { get; init; } = string.Empty;
            public string? UserTitle { get; init; }
            public string? PrintedNote { get; init; }
            public Visibility NoteVisibility => string.IsNullOrWhiteSpace(PrintedNote) ? Visibility.Collapsed : Visibility.Visible;
            public BitmapImage? SignatureImage { get; init; }
            public Visibility SignatureVisibility => SignatureImage != null ? Visibility.Visible : Visibility.Collapsed;
            public Visibility NoSignatureVisibility => SignatureImage == null ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Row type for the private notes list: a header built from author and date, and the note
        /// text.
        /// </summary>
        private sealed class PrivateNoteRow
        {
            public string Header { get; init; } = string.Empty;
            public string Text { get; init; } = string.Empty;
        }

        #endregion
    }
}
