/*
 * Shows a modal right-to-left confirmation window for cancelling the registration of one therapist
 * monthly payout, and sends one cancel request through TherapistMonthlyService. The constructor
 * builds the layout and enables confirmation only when the payout reports CanCancelRegistration.
 * SubmitAsync validates the reason, builds the request once, reuses it for retries, and sets
 * DialogResult to true on success. The _busy flag is shared by submit, the back button and the
 * Closing handler, and keeps the window open while a call is in flight.
 */
using System.Windows;
using System.Windows.Controls;
using ClinicManager.App.Helpers;
using ClinicManager.Api;
using ClinicManager.App.Infrastructure;
using ClinicManager.Services;
namespace ClinicManager.App.Views.Financial;
public sealed class TherapistMonthlyCancellationDialog : Window
{
    private readonly TherapistMonthlyService _service;
    private readonly TherapistMonthlyPayoutDto _payout;
    private readonly StackPanel _body = new(); private readonly TextBox _reason; private readonly TextBlock _status; private readonly Button _confirm;
    /// <summary>
    /// Created once per dialog, so every retry from this window sends the same operation id.
    /// </summary>
    private readonly Guid _operationId = Guid.NewGuid();
    /// <summary>
    /// Built on the first submit and reused afterwards, so retries resend the same id, Version and
    /// reason.
    /// </summary>
    private object? _request;
    private bool _busy;
    public TherapistMonthlyCancellationDialog(TherapistMonthlyService service,string therapistName,TherapistMonthlyPayoutDto payout)
    {
        _service=service; _payout=payout; _reason=new TextBox{Text="ثبت اشتباه واریز",MaxLength=1000,AcceptsReturn=true,MinHeight=70,TextWrapping=TextWrapping.Wrap}; _status=new TextBlock{TextWrapping=TextWrapping.Wrap}; _confirm=new Button{Content="تأیید لغو ثبت واریز",Padding=new Thickness(12,8,12,8),Margin=new Thickness(0,12,0,8)};
        Title="لغو ثبت واریز · "+therapistName; Width=530; SizeToContent=SizeToContent.Height; MinWidth=440; MaxHeight=650; FlowDirection=FlowDirection.RightToLeft; WindowStartupLocation=WindowStartupLocation.CenterOwner; SetResourceReference(FontFamilyProperty,"PrimaryFont"); SetResourceReference(BackgroundProperty,"SurfaceBrush"); SetResourceReference(ForegroundProperty,"TextPrimaryBrush"); _body.Margin=new Thickness(22);
        // A null CashAmount is shown as 0. The amount is formatted with group separators and then
        // converted to Persian digits.
        _body.Children.Add(new TextBlock{Text=Title,FontSize=19,FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap}); string amount=PersianCalendarHelper.ToPersianDigits((_payout.CashAmount??0).ToString("N0"));
        _body.Children.Add(new TextBlock{Text="مبلغ اصلی واریز: "+amount+" تومان · تاریخ واقعی: "+PersianCalendarHelper.FormatShortDate(payout.PaidAt),Margin=new Thickness(0,12,0,12),TextWrapping=TextWrapping.Wrap});
        _body.Children.Add(new TextBlock{Text="ثبت این واریز لغو می‌شود و مانده قابل پرداخت به گزارش برمی‌گردد. مبلغ، تاریخ و سابقه اصلی حفظ می‌شوند. هیچ وجهی انتقال یا برگشت داده نمی‌شود.",TextWrapping=TextWrapping.Wrap});
        _body.Children.Add(new TextBlock{Text="دلیل لغو ثبت",Margin=new Thickness(0,14,0,6)}); _body.Children.Add(_reason); _body.Children.Add(_status); _body.Children.Add(_confirm); _confirm.IsEnabled=payout.CanCancelRegistration;
        if(!_confirm.IsEnabled)_status.Text="این ثبت از مسیر لغو واریز ماهانه قابل اصلاح نیست؛ گزارش را تازه کنید.";
        _confirm.Click+=async(_,_)=>await SubmitAsync(); var back=new Button{Content="بازگشت و تازه‌سازی گزارش",Padding=new Thickness(12,7,12,7)}; back.Click+=(_,_)=>{if(!_busy)Close();}; _body.Children.Add(back);
        // Cancelling Closing while busy also blocks the title-bar close button during the await.
        Content=new ScrollViewer{Content=_body,VerticalScrollBarVisibility=ScrollBarVisibility.Auto}; Closing+=(_,args)=>{if(_busy)args.Cancel=true;};
    }
    private async Task SubmitAsync()
    {
        if(_busy||!_confirm.IsEnabled||!_payout.CanCancelRegistration)return;
        // MaxLength already caps typed input at 1000 characters, so this check in practice rejects
        // blank or whitespace-only reasons.
        var reason=_reason.Text.Trim(); if(reason.Length is<1 or>1000){_status.Text="دلیل لغو ثبت را وارد کنید.";return;}
        _request??=new{OperationId=_operationId,Version=_payout.Version,Reason=reason}; _reason.IsReadOnly=true; _busy=true; _body.IsEnabled=false; _status.Text="در حال لغو ثبت…";
        // _busy is cleared before DialogResult is set, because setting it closes the window and
        // the Closing handler would otherwise cancel that close. After a conflict, confirmation
        // stays disabled, so the user can only go back.
        try { await _service.CancelAsync(_payout.Id,_request); _busy=false; DialogResult=true; }
        catch(TherapistMonthlyCancellationConflictException ex){ _status.Text=UserFacingError.Safe(ex,"واریز تغییر کرده است؛ گزارش را تازه کنید."); _confirm.IsEnabled=false; }
        catch(Exception ex){ _status.Text=UserFacingError.Safe(ex,"لغو ثبت ناموفق بود؛ دوباره تلاش کنید یا گزارش را تازه کنید."); }
        finally { _busy=false; _body.IsEnabled=true; }
    }
}
