/*
 * Shows a campaign's public link and a QR code of it, letting the user copy the link or save the
 * QR as a PNG file. The constructor either disables both buttons when there is no public link, or
 * generates the QR code. The generated PNG bytes are kept in a field that the save handler writes
 * out unchanged.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using ClinicManager.App.Services;
using ClinicManager.Core.Models;
using Microsoft.Win32;
using QRCoder;

namespace ClinicManager.App.Views.Campaigns;

public partial class CampaignShareDialog : Window
{
    private readonly ServiceLandingCampaign _campaign;
    /// <summary>
    /// Remains null when there is no public link or QR generation throws; the save handler checks
    /// for that.
    /// </summary>
    private byte[] _qrCodeBytes = null!;

    public CampaignShareDialog(ServiceLandingCampaign campaign)
    {
        InitializeComponent();
        _campaign = campaign;

        TxtCampaignTitle.Text = campaign.Title;

        // The early return skips QR generation, so _qrCodeBytes stays null.
        if (!campaign.HasPublicLink)
        {
            TxtPublicUrl.Text = "پیوند این کمپین پس از همگام‌سازی با سرور آماده می‌شود.";
            // Right-to-left applies to this message only; the URL branch leaves FlowDirection as
            // it is.
            TxtPublicUrl.FlowDirection = System.Windows.FlowDirection.RightToLeft;
            BtnCopy.IsEnabled = false;
            BtnSaveQr.IsEnabled = false;
            return;
        }

        TxtPublicUrl.Text = campaign.PublicUrl;

        // Generate QR Code using QRCoder
        GenerateQrCode(campaign.PublicUrl);
    }

    private void GenerateQrCode(string url)
    {
        try
        {
            using var qrGenerator = new QRCodeGenerator();
            // ECC level Q lets the code be read with roughly a quarter of its codewords damaged.
            using var qrCodeData = qrGenerator.CreateQrCode(url, QRCodeGenerator.ECCLevel.Q);
            using var qrCode = new PngByteQRCode(qrCodeData);

            // 20 pixels per module; the same bytes are later written to disk as-is.
            _qrCodeBytes = qrCode.GetGraphic(20);

            var bitmap = new BitmapImage();
            using (var stream = new MemoryStream(_qrCodeBytes))
            {
                bitmap.BeginInit();
                // OnLoad decodes the whole image at EndInit, so the stream can be disposed when
                // the using block ends; Freeze makes the bitmap immutable.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                bitmap.Freeze();
                ImgQrCode.Source = bitmap;
            }
        }
        catch (Exception ex)
        {
            // If decoding fails after the bytes are set, the image stays empty but saving still
            // works.
            ToastService.Error("خطا در ساخت بارکد: " + ex.Message);
        }
    }

    private void BtnCopy_Click(object sender, RoutedEventArgs e)
    {
        // The button is already disabled without a link, so this is a second guard.
        if (!_campaign.HasPublicLink)
        {
            ToastService.Warning("پیوند این کمپین هنوز آماده نیست.");
            return;
        }

        try
        {
            // Clipboard access can throw when another process holds the clipboard.
            Clipboard.SetText(TxtPublicUrl.Text);
            ToastService.Success("پیوند عمومی در حافظه کپی شد.");
        }
        catch (Exception ex)
        {
            ToastService.Error("خطا در کپی پیوند: " + ex.Message);
        }
    }

    private void BtnSaveQr_Click(object sender, RoutedEventArgs e)
    {
        // Covers both the no-link case and a failed generation.
        if (_qrCodeBytes == null || _qrCodeBytes.Length == 0)
        {
            ToastService.Warning("تصویر بارکد در دسترس نیست.");
            return;
        }

        try
        {
            var dialog = new SaveFileDialog
            {
                Title = "ذخیره تصویر بارکد QR",
                Filter = "فایل تصویری PNG (*.png)|*.png",
                FileName = $"campaign-{_campaign.Id}-qr.png"
            };

            // Cancelling the dialog writes nothing and shows no toast.
            if (dialog.ShowDialog(this) == true)
            {
                File.WriteAllBytes(dialog.FileName, _qrCodeBytes);
                ToastService.Success("تصویر بارکد با موفقیت ذخیره شد.");
            }
        }
        catch (Exception ex)
        {
            ToastService.Error("خطا در ذخیره فایل: " + ex.Message);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, hence the check.
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }
}
