using System;
using System.Windows;
using System.Windows.Controls;
using ClinicManager.Core.Help;
using ClinicManager.App.Views.Shared;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;

namespace ClinicManager.App.Controls;

/// <summary>
/// A quiet one-sentence reminder for a user who cannot remember how a section
/// works after a day away.
///
/// It carries no video, no animation and no jargon, and it is dropped into each
/// page as a single element rather than wired per page. The sentence it shows is
/// the one <see cref="FinanceFaq"/> holds, so the reminder cannot drift away from
/// the question-and-answer sheet it points at.
///
/// The bar stays hidden when the page has nothing to say, and for a role that the
/// financial section refuses.
/// </summary>
public partial class FinanceHintBar : UserControl
{
    /// <summary>
    /// Any change to Screen, including the first binding, reloads the sentence from FinanceFaq.
    /// </summary>
    public static readonly DependencyProperty ScreenProperty =
        DependencyProperty.Register(nameof(Screen), typeof(string), typeof(FinanceHintBar),
            new PropertyMetadata(string.Empty, (d, _) => ((FinanceHintBar)d).Refresh()));

    public string Screen
    {
        get => (string)GetValue(ScreenProperty);
        set => SetValue(ScreenProperty, value);
    }

    public FinanceHintBar()
    {
        InitializeComponent();

        // The role is read on Loaded rather than in the constructor, and only once, so the
        // application and its services are in place. A later change of user does not re-run this.
        Loaded += (_, _) => ApplyRoleVisibility();
    }

    /// <summary>The sentence now on display — empty when the page has none.</summary>
    public string HintTextValue => HintText.Text;

    private void Refresh()
    {
        // A null Screen is passed as empty, so FinanceFaq.Hint always receives a string.
        HintText.Text = FinanceFaq.Hint(Screen ?? string.Empty).Text;

        // Nothing to say — leave no empty band taking room on the page.
        if (string.IsNullOrWhiteSpace(HintText.Text))
        {
            Visibility = Visibility.Collapsed;
        }
    }

    private static string? CurrentRole()
    {
        try
        {
            // The role comes from the running App's auth service. Any link in the chain may be
            // absent, and each absence yields null.
            return (Application.Current as App)
                ?.GetService<IAuthService>()
                ?.GetCurrentUser()?.Role;
        }
        catch
        {
            // A failure to reach the auth service is read as "role unknown" and must not stop the
            // page from loading.
            return null;
        }
    }

    // The money pages are reachable by a lot of sessions, but a session of a role
    // the section refuses is not someone to overload with a reminder. The section is
    // the one place that decides who reads these pages; the reminder defers to it
    // rather than keeping a copy of its own. Settled once the control is loaded.
    private void ApplyRoleVisibility()
    {
        var role = CurrentRole();
        // An unknown (null) role leaves the bar showing. Only a role the section explicitly
        // refuses hides it.
        if (role is not null && !RoleAccess.CanAccessFinancialSection(role))
        {
            Visibility = Visibility.Collapsed;
        }
    }

    private void OpenFaq_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The current role is passed on so the help dialog can decide for itself what that
            // role may see.
            new HelpDialog(HelpPageKey.FinanceFaq, CurrentRole())
            {
                Owner = Window.GetWindow(this),
            }.ShowDialog();
        }
        catch (Exception)
        {
            // A failure to open the dialog is reported to the user in place of letting the click
            // handler throw.
            MessageDialog.ShowError("باز کردن پرسش‌های پرتکرار ممکن نشد. لطفا دوباره تلاش کنید.", "راهنما", Window.GetWindow(this));
        }
    }
}
