/*
 * Lets the user browse, create, edit and delete letter templates through ILetterService in a
 * single window with a list and an editor panel. Selecting a list item copies it into the editor
 * and makes it the edit target. Add clears the editor and switches to create mode. Save checks the
 * name, writes the editor values onto a new or the selected template, creates or updates it to
 * match, and reloads the list. Delete asks for confirmation, removes the selected template by Id
 * and hides the editor. The selected template and the new-template flag are shared state that
 * decide what Save and Delete act on.
 */
using ClinicManager.App.Services;
using ClinicManager.App.Views.Shared;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ClinicManager.App.Views.Letters;

public partial class LetterTemplateManagerDialog : Window
{
    private readonly ILetterService _letterService;
    /// <summary>
    /// The instance Save writes onto and Delete removes; null while creating or before anything is
    /// selected.
    /// </summary>
    private LetterTemplate? _selectedTemplate;
    /// <summary>
    /// True only between "add" and the next save or list selection; decides whether Save creates or
    /// updates.
    /// </summary>
    private bool _isNewTemplate;

    public LetterTemplateManagerDialog(ILetterService letterService)
    {
        InitializeComponent();
        _letterService = letterService;
        // Templates load once the window has loaded.
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        await LoadTemplatesAsync();
    }

    private async Task LoadTemplatesAsync()
    {
        try
        {
            var templates = await _letterService.GetAllTemplatesAsync();
            // Replacing the source drops the list selection; SelectionChanged ignores that, so the
            // editor and edit target stay as they were.
            TemplateList.ItemsSource = templates;
        }
        catch (Exception ex)
        {
            // On failure the list keeps its previous items.
            MessageDialog.ShowError($"خطا در بارگذاری قالب‌ها: {ex.Message}", "خطا", null);
        }
    }

    private void TemplateList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection, from Add or from a reload, is ignored here, so create mode is not
        // undone.
        if (TemplateList.SelectedItem is LetterTemplate template)
        {
            _selectedTemplate = template;
            _isNewTemplate = false;
            LoadTemplateToEditor(template);
            EditorPanel.Visibility = Visibility.Visible;
            BtnDeleteTemplate.Visibility = Visibility.Visible;
        }
    }

    private void LoadTemplateToEditor(LetterTemplate template)
    {
        TxtTemplateName.Text = template.Name;
        TxtTemplateSubject.Text = template.Subject;
        TxtTemplateBodyTemplate.Text = template.BodyTemplate;
        // Null Variables is shown as "[]", the same text Add starts with.
        TxtTemplateVars.Text = template.Variables ?? "[]";
        ChkTemplateActive.IsChecked = template.IsActive;

        // The template's LetterType name is matched to an item Tag; with no match, the previous
        // type stays selected.
        foreach (ComboBoxItem item in CmbTemplateType.Items)
        {
            if (item.Tag?.ToString() == template.LetterType.ToString())
            {
                CmbTemplateType.SelectedItem = item;
                break;
            }
        }
    }

    private void AddTemplate_Click(object sender, RoutedEventArgs e)
    {
        _selectedTemplate = null;
        _isNewTemplate = true;

        TxtTemplateName.Text = "";
        TxtTemplateSubject.Text = "";
        TxtTemplateBodyTemplate.Text = "";
        TxtTemplateVars.Text = "[]";
        ChkTemplateActive.IsChecked = true;
        CmbTemplateType.SelectedIndex = 0;

        EditorPanel.Visibility = Visibility.Visible;
        BtnDeleteTemplate.Visibility = Visibility.Collapsed;
        // Clearing the selection raises SelectionChanged with no item, which the handler ignores,
        // so _isNewTemplate stays true.
        TemplateList.SelectedItem = null;
    }

    private async void SaveTemplate_Click(object sender, RoutedEventArgs e)
    {
        // A whitespace-only name is rejected before any state is touched.
        if (string.IsNullOrWhiteSpace(TxtTemplateName.Text))
        {
            ToastService.Warning("نام قالب را وارد کنید.");
            return;
        }

        try
        {
            // With no target and not creating, Save returns silently without a message.
            if (!_isNewTemplate && _selectedTemplate == null) return;

            var template = _isNewTemplate ? new LetterTemplate() : _selectedTemplate!;
            template.Name = TxtTemplateName.Text.Trim();
            // A blank subject becomes null and a null body becomes an empty string; Variables is
            // only trimmed, so it may be saved as empty.
            template.Subject = string.IsNullOrWhiteSpace(TxtTemplateSubject.Text) ? null : TxtTemplateSubject.Text.Trim();
            template.BodyTemplate = TxtTemplateBodyTemplate.Text?.Trim() ?? string.Empty;
            template.Variables = TxtTemplateVars.Text?.Trim();
            template.IsActive = ChkTemplateActive.IsChecked == true;
            if (CmbTemplateType.SelectedItem is ComboBoxItem typeItem)
                template.LetterType = Enum.Parse<LetterType>(typeItem.Tag?.ToString() ?? "Referral");

            if (_isNewTemplate)
            {
                // The flag flips only after the create call returns, so if it throws the dialog
                // stays in create mode and the next Save creates again.
                await _letterService.CreateTemplateAsync(template);
                _isNewTemplate = false;
                _selectedTemplate = template;
            }
            else
                await _letterService.UpdateTemplateAsync(template);

            // Reload after saving; a created template becomes the edit target, so saving again
            // updates it.
            await LoadTemplatesAsync();
            ToastService.Success("قالب ذخیره شد.");
        }
        catch (Exception ex)
        {
            MessageDialog.ShowError($"خطا در ذخیره: {ex.Message}", "خطا", null);
        }
    }

    private async void DeleteTemplate_Click(object sender, RoutedEventArgs e)
    {
        // Nothing to delete in create mode or before a selection; the delete button is also hidden
        // then.
        if (_selectedTemplate == null) return;

        var result = MessageDialog.ShowConfirmResult(
            $"آیا از حذف قالب «{_selectedTemplate.Name}» مطمئن هستید؟", "تأیید حذف", null);

        if (result == MessageBoxResult.Yes)
        {
            try
            {
                // The editor is hidden only after the service call succeeds; on error it stays
                // open with the template shown.
                await _letterService.DeleteTemplateAsync(_selectedTemplate.Id);
                EditorPanel.Visibility = Visibility.Collapsed;
                await LoadTemplatesAsync();
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError($"خطا: {ex.Message}", "خطا", null);
            }
        }
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove is called only while the left button is down, since it requires a pressed left
        // button.
        if (e.LeftButton == MouseButtonState.Pressed)
            DragMove();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Closes without setting a dialog result; every change was already saved through the
        // service.
        Close();
    }
}
