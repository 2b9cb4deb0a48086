/*
 * Edits the signed-in therapist's own professional profile and manages their uploaded documents in
 * a right-to-left dialog. The form tab copies the Therapist's fields into keyed text boxes, and
 * Save reads them back into a new Therapist that goes to the therapist service. The documents tab
 * loads its list from the API each time it is selected and rebuilds one card per document, each
 * with download and delete actions. Every save, upload, download, delete and list load passes
 * through Run, which lets only one run at a time and shows any failure in the error text above the
 * save button.
 */
using ClinicManager.Api;
using ClinicManager.App.Views.Shared;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ClinicManager.App.Views.Account;

public sealed class ProfessionalProfileDialog : Window
{
    /// <summary>
    /// _original is never changed. It supplies the Id used by every document call and the Id,
    /// LocalId and Version carried into the saved profile.
    /// </summary>
    private readonly ITherapistService _service; private readonly IApiClient _api; private readonly Therapist _original;
    /// <summary>
    /// _fields maps each form key to its text box so Save can read values by key. _documents is the
    /// panel that LoadDocuments clears and refills.
    /// </summary>
    private readonly Dictionary<string,TextBox> _fields=new(); private readonly StackPanel _documents=new(); private readonly TextBlock _error=new() { TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,8,0,8) };
    private readonly Button _save=new() { Content="ذخیره اطلاعات حرفه‌ای", Padding=new Thickness(16,8,16,8) }; private readonly ComboBox _documentType=new() { DisplayMemberPath="Label", SelectedValuePath="Key", SelectedIndex=0, MinWidth=140 };
    /// <summary>
    /// Set only after a successful save. It stays null if the dialog is closed without saving or if
    /// the save fails.
    /// </summary>
    public Therapist UpdatedProfile{get;private set;}
    /// <summary>
    /// Shared by every Run call. A second action started while one is in progress is dropped
    /// without any message.
    /// </summary>
    private bool _busy;
    public ProfessionalProfileDialog(ITherapistService service, IApiClient api, Therapist therapist)
    {
        // A window built in code has no name scope of its own. Without this one, the RegisterName
        // calls made in Add would fail.
        _service=service; _api=api; _original=therapist; NameScope.SetNameScope(this,new NameScope()); Title="اطلاعات حرفه‌ای و مدارک من"; Width=640; Height=650; MinHeight=420; MinWidth=420; FlowDirection=FlowDirection.RightToLeft; WindowStartupLocation=WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty,"CardBrush"); SetResourceReference(ForegroundProperty,"TextPrimaryBrush");
        var root=new DockPanel { Margin=new Thickness(20) }; Content=root;
        var footer=new StackPanel(); DockPanel.SetDock(footer,Dock.Bottom); footer.Children.Add(_error); footer.Children.Add(_save); root.Children.Add(footer); _save.Click+= async(_,__)=>await Save();
        var tabs=new TabControl(); root.Children.Add(tabs);
        var form=new StackPanel { Margin=new Thickness(10) }; tabs.Items.Add(new TabItem { Header="اطلاعات حرفه‌ای", Content=new ScrollViewer { Content=form, VerticalScrollBarVisibility=ScrollBarVisibility.Auto } });
        Add(form,"FirstName","نام",therapist.FirstName,100); Add(form,"LastName","نام خانوادگی",therapist.LastName,100);
        Add(form,"NationalId","کد ملی",therapist.NationalId,10); Add(form,"Email","ایمیل",therapist.Email,255); Add(form,"Specialty","تخصص",therapist.Specialty,100);
        Add(form,"LicenseNumber","شماره پروانه",therapist.LicenseNumber,50); Add(form,"Education","سوابق تحصیلی",therapist.Education,8000,true); Add(form,"Bio","سوابق حرفه‌ای",therapist.Bio,8000,true);
        // Opens a modal availability dialog for the original therapist, owned by this window. It
        // does not go through Run, so it is not blocked while another action is busy.
        var availability=new Button { Content="تنظیم روزها و ساعت کاری",Margin=new Thickness(0,14,0,0),Padding=new Thickness(10) }; availability.Click+=(_,__)=>new Views.Therapists.TherapistAvailabilityDialog(_service,_original){Owner=this}.ShowDialog();
        form.Children.Add(availability);
        var documents=new StackPanel { Margin=new Thickness(10) }; documents.Children.Add(new TextBlock { Text="بارگذاری و دریافت مدارک به اتصال اینترنت نیاز دارد.", TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,0,0,10) });
        // Anonymous items supply Label for display and Key as the selected value. Upload sends
        // that key as the document type.
        _documentType.ItemsSource=new[]{new{Key="degree",Label="مدرک تحصیلی"},new{Key="license",Label="پروانه نظام"},new{Key="certificate",Label="گواهی‌نامه"},new{Key="id_card",Label="کارت ملی"},new{Key="other",Label="سایر"}}; documents.Children.Add(_documentType);
        // If the file picker is cancelled, the action returns and nothing is sent. A null
        // selection falls back to "degree". After a successful upload the list is reloaded.
        var upload=new Button { Content="افزودن مدرک",Margin=new Thickness(0,8,0,8),Padding=new Thickness(10) }; upload.Click+=async(_,__)=>await Run(async()=>{var picker=new Microsoft.Win32.OpenFileDialog { Filter="PDF و تصویر|*.pdf;*.png;*.jpg;*.jpeg;*.webp" }; if(picker.ShowDialog(this)!=true)return; await _api.UploadProfessionalDocumentAsync(_original.Id,picker.FileName,(_documentType.SelectedValue as string)??"degree"); await LoadDocuments();}); documents.Children.Add(upload); documents.Children.Add(_documents);
        var docTab=new TabItem { Header="مدارک من", Content=new ScrollViewer { Content=documents,VerticalScrollBarVisibility=ScrollBarVisibility.Auto } }; tabs.Items.Add(docTab);
        // SelectionChanged also bubbles up from nested selectors such as the type ComboBox. The
        // Source check makes sure only the tab control's own changes trigger a reload.
        tabs.SelectionChanged+=async(_,e)=>{ if(Equals(e.Source,tabs)&&Equals(tabs.SelectedItem,docTab)) await Run(LoadDocuments); };
    }
    /// <summary>
    /// A null value is shown as empty text, and MaxLength caps what the user can type. The key
    /// becomes both the element name and the _fields key, so a repeated key would fail at
    /// RegisterName.
    /// </summary>
    private void Add(Panel form,string key,string label,string value,int limit,bool multiline=false){ form.Children.Add(new TextBlock{Text=label,Margin=new Thickness(0,10,0,4)}); var box=new TextBox{Text=value??"",MaxLength=limit,Padding=new Thickness(8),MinHeight=36,AcceptsReturn=multiline,TextWrapping=multiline?TextWrapping.Wrap:TextWrapping.NoWrap}; if(multiline)box.Height=90; box.Name=key; RegisterName(key,box); _fields[key]=box; form.Children.Add(box); }
    private async Task Run(Func<Task> action)
    {
        // Clears the old error and disables Save before the action runs. Any exception message is
        // shown to the user, and the finally block always re-enables Save.
        if(_busy)return; try{_busy=true;_save.IsEnabled=false;_error.Text="";await action();}catch(Exception ex){_error.Text=ex.Message;} finally{_busy=false;_save.IsEnabled=true;}
    }
    /// <summary>
    /// Builds a new Therapist with only the listed properties set. Setting DialogResult closes the
    /// dialog, but that happens only if the update call returns without throwing.
    /// </summary>
    private Task Save()=>Run(async()=>{var p=new Therapist{Id=_original.Id,LocalId=_original.LocalId,Version=_original.Version,FirstName=_fields["FirstName"].Text,LastName=_fields["LastName"].Text,NationalId=_fields["NationalId"].Text,Email=_fields["Email"].Text,Specialty=_fields["Specialty"].Text,LicenseNumber=_fields["LicenseNumber"].Text,Education=_fields["Education"].Text,Bio=_fields["Bio"].Text}; UpdatedProfile=await _service.UpdateOwnProfessionalProfileAsync(p); DialogResult=true;});
    /// <summary>
    /// Each card's handlers capture their own row. Delete asks for confirmation before entering Run
    /// and then reloads the list. The download dialog proposes only the file-name part of
    /// row.FileName.
    /// </summary>
    private async Task LoadDocuments(){ var rows=await _api.GetProfessionalDocumentsAsync(_original.Id); _documents.Children.Clear(); if(rows.Count==0)_documents.Children.Add(new TextBlock{Text="هنوز مدرکی ثبت نشده است.",Margin=new Thickness(0,16,0,0)}); foreach(var row in rows){var card=new StackPanel{Margin=new Thickness(0,10,0,6)};card.Children.Add(new TextBlock{Text=$"{row.FileName} — {row.TypeDisplay} ({row.SizeDisplay})",TextWrapping=TextWrapping.Wrap});var actions=new StackPanel{Orientation=Orientation.Horizontal};card.Children.Add(actions);var download=new Button{Content="دریافت",Margin=new Thickness(0,5,0,0),Padding=new Thickness(12,5,12,5)};download.Click+=async(_,__)=>await Run(async()=>{var picker=new Microsoft.Win32.SaveFileDialog { FileName=Path.GetFileName(row.FileName) };if(picker.ShowDialog(this)!=true)return;var data=await _api.DownloadProfessionalDocumentAsync(_original.Id,row.Id);await File.WriteAllBytesAsync(picker.FileName,data);});actions.Children.Add(download);var remove=new Button{Content="حذف",Margin=new Thickness(8,5,0,0),Padding=new Thickness(12,5,12,5)};remove.Click+=async(_,__)=>{if(MessageDialog.ShowConfirm("این مدرک حذف شود؟","حذف مدرک","بله","خیر",this)){await Run(async()=>{await _api.DeleteProfessionalDocumentAsync(_original.Id,row.Id);await LoadDocuments();});}};actions.Children.Add(remove);_documents.Children.Add(card);}}
}
