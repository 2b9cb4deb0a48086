/*
 * Searches clients as the user types and lists the matches as clickable rows; clicking a row
 * stores that client and closes the window with a true result. Every text change increments a
 * version counter, so a slower, earlier search that finishes late is discarded instead of
 * overwriting newer results. A term shorter than two characters after trimming skips the service
 * call, and any match whose id equals excludeClientId is removed from every result set.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ClinicManager.App.Helpers;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;

namespace ClinicManager.App.Views.Shared
{
    /// <summary>
    /// پنجره جست و جوی مراجع
    /// نتیجه پس از بسته شدن با DialogResult=true در SelectedClient قرار می گیرد
    /// </summary>
    public partial class SelectClientDialog : HandyControl.Controls.Window
    {
        private readonly IClientService _clientService;
        /// <summary>
        /// Matches are removed only after the service returns, so a page of 20 results can show
        /// just 19 rows.
        /// </summary>
        private readonly int _excludeClientId;
        /// <summary>
        /// Identifies the most recent search; each awaited search compares its own copy with this
        /// value before touching the UI.
        /// </summary>
        private int _searchVersion;

        /// <summary>مراجع انتخاب شده (پس از DialogResult = true)</summary>
        public Client? SelectedClient { get; private set; }

        public SelectClientDialog(int excludeClientId = 0)
        {
            InitializeComponent();
            _clientService = App.Current.GetService<IClientService>();
            _excludeClientId = excludeClientId;
            Loaded += (_, _) => SearchBox.Focus();
        }

        /// <summary>
        /// جست و جو پس از تغییر متن
        /// </summary>
        private async void Search_TextChanged(object sender, TextChangedEventArgs e)
        {
            var term = SearchBox.Text.Trim();
            // Example: typing "ab" and then "abc" starts searches 1 and 2; if search 1 returns
            // last, it sees 1 != 2 and leaves the list alone.
            var version = ++_searchVersion;
            // Old rows are removed immediately, even before the new search completes, so stale
            // results are never shown for the new term.
            Results.Children.Clear();

            // The length check runs after trimming, so "  a " counts as one character and gets
            // only the hint.
            if (term.Length < 2)
            {
                EmptyHint.Text = "برای دیدن نتیجه، نام یا شماره را بنویسید";
                EmptyHint.Visibility = Visibility.Visible;
                return;
            }

            List<Client> matches;
            try
            {
                // The service is asked for at most 20 matches.
                matches = await _clientService.SearchAsync(term, 20);
            }
            catch
            {
                // A failed search that is no longer the latest returns silently, so its error hint
                // cannot cover the results of a newer search.
                if (version != _searchVersion)
                    return;
                EmptyHint.Text = "جست وجو انجام نشد. دوباره تلاش کنید.";
                EmptyHint.Visibility = Visibility.Visible;
                return;
            }

            if (version != _searchVersion)
                return;

            // The version check above guarantees that only the latest search reaches this
            // filtering and rendering.
            var filtered = matches.Where(c => c.Id != _excludeClientId).ToList();
            if (filtered.Count == 0)
            {
                EmptyHint.Text = "مراجعی با این مشخصات پیدا نشد";
                EmptyHint.Visibility = Visibility.Visible;
                return;
            }

            EmptyHint.Visibility = Visibility.Collapsed;
            foreach (var client in filtered)
                Results.Children.Add(BuildRow(client));
        }

        private Border BuildRow(Client client)
        {
            var row = new Border
            {
                Padding = new Thickness(10, 9, 10, 9),
                CornerRadius = new CornerRadius(8),
                Background = System.Windows.Media.Brushes.Transparent,
                Cursor = Cursors.Hand
            };
            // The hover colour comes from the theme key HoverBrush, with the number passed to
            // ThemeBrush.Get as its fallback; leaving the row restores transparency.
            row.MouseEnter += (_, _) => row.Background = ThemeBrush.Get("HoverBrush", 0xF5F8FA);
            row.MouseLeave += (_, _) => row.Background = System.Windows.Media.Brushes.Transparent;
            row.MouseLeftButtonDown += (_, _) =>
            {
                // SelectedClient is assigned before DialogResult and Close, so it is already set
                // when the caller sees a true result.
                SelectedClient = client;
                DialogResult = true;
                Close();
            };

            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = client.ListLabel,
                FontSize = 13,
                FontWeight = FontWeights.Medium,
                Foreground = ThemeBrush.Get("TextPrimaryBrush", 0x0A0A0A),
            });
            // A null file number is shown as a dash; the text passes through ToPersianDigits
            // either way.
            panel.Children.Add(new TextBlock
            {
                Text = "شماره پرونده: " + PersianCalendarHelper.ToPersianDigits(client.FileNumber ?? "—"),
                FontSize = 11,
                Margin = new Thickness(0, 2, 0, 0),
                Foreground = ThemeBrush.Get("TextSecondaryBrush", 0x6C6C6C),
            });
            row.Child = panel;
            return row;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling leaves SelectedClient at null and returns false from ShowDialog.
            DialogResult = false;
            Close();
        }
    }
}
