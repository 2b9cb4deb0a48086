/*
 * Code-behind for a search overlay that routes keys, backdrop clicks and recent-search clicks to
 * the GlobalSearchViewModel held in DataContext. It also moves focus into the search box each time
 * that view model reports IsOpen turning true. Escape, Up, Down and Enter are captured only while
 * the overlay is open. Other keys, and every key while it is closed, go to the base handler.
 */
using System.Windows.Controls;
using System.Windows.Input;
using ClinicManager.App.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace ClinicManager.App.Views.Shared;

public partial class GlobalSearchOverlay : UserControl
{
    public GlobalSearchOverlay()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Null whenever DataContext is not a GlobalSearchViewModel, so each handler checks it before
    /// use.
    /// </summary>
    private GlobalSearchViewModel? ViewModel => DataContext as GlobalSearchViewModel;

    private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
    {
        // The focus handler is attached to whatever view model DataContext holds at the moment
        // Loaded fires.
        if (ViewModel is not null)
        {
            ViewModel.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(GlobalSearchViewModel.IsOpen) && ViewModel.IsOpen)
                {
                    FocusSearchBox();
                }
            };
        }
    }

    private void FocusSearchBox()
    {
        // Input priority runs after pending Render and Loaded work, so focusing happens once the
        // layout triggered by the IsOpen change has been applied.
        Dispatcher.BeginInvoke(new System.Action(() =>
        {
            SearchTextBox.Focus();
            // Selecting the old query lets the next keystroke replace it.
            SearchTextBox.SelectAll();
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// The tunnelling preview event runs before the TextBox sees the key. Marking it handled keeps
    /// these four keys away from the caret and the text.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (ViewModel is null || !ViewModel.IsOpen)
        {
            base.OnPreviewKeyDown(e);
            return;
        }

        switch (e.Key)
        {
            case Key.Escape:
                ViewModel.CloseCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.Up:
                ViewModel.MoveUpCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.Down:
                ViewModel.MoveDownCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.Enter:
                ViewModel.SelectResultCommand.Execute(null);
                e.Handled = true;
                break;
            default:
                base.OnPreviewKeyDown(e);
                break;
        }
    }

    private void Backdrop_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        ViewModel?.CloseCommand.Execute(null);
    }

    private void RecentSearch_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Recent-search items carry their query string as DataContext; any other sender is
        // ignored.
        if (sender is System.Windows.FrameworkElement element && element.DataContext is string query)
        {
            ViewModel?.UseRecentSearchCommand.Execute(query);
        }
    }
}
