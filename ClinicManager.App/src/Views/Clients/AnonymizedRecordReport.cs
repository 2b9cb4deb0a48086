/*
 * Builds a printable right-to-left WPF FlowDocument from demographics, an optional assessment and
 * a list of session summaries, with no client name or contact data among its inputs. Build lays
 * the document out in three parts: an optional logo and clinic header, the demographic fields,
 * then assessment sections and session entries. The private helpers each append blocks to the same
 * document in call order, so block order follows call order. Section 2 and section 3 each start on
 * a new printed page.
 */
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ClinicManager.App.Helpers;
using ClinicManager.Core.Enums;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Models;
using ClinicManager.Core.Time;

namespace ClinicManager.App.Views.Clients
{
    /// <summary>
    /// فاز ۵.۲۳ — گزارش «ناشناس» پرونده برای بازرسی بهزیستی
    /// (بند ۱۷.۱.۲۷ فاز ۵.۲۰/۵.۲۱): با کمترین کلیک توسط مسئول/روان‌شناس بالینی تولید
    /// می‌شود، شامل ارزیابی و تشخیص نهایی و خلاصه جلسات مشاوره؛ هیچ‌گونه نام یا شماره تماس
    /// در آن درج نمی‌شود. در حال حاضر شماره پرونده نیز ذخیره و درج نمی‌شود (در صورت نیاز بعدی
    /// قابل افزودن در منبع داده است).
    /// </summary>
    public static class AnonymizedRecordReport
    {
        public static FlowDocument Build(AnonymizedDemographics demographics, string clinicName, byte[]? logo,
            ClientAssessment? assessment, IReadOnlyList<SoapEntry> soap)
        {
            // A column width of double.MaxValue keeps the page as one full-width column instead of
            // letting WPF split it into narrow columns.
            var doc = new FlowDocument
            {
                FlowDirection = FlowDirection.RightToLeft,
                FontFamily = new FontFamily("B Nazanin, IRANSans, Segoe UI"),
                PagePadding = new Thickness(48),
                ColumnWidth = double.MaxValue,
            };

            // A logo that is null or fails the image check is skipped silently, and the header
            // starts with the clinic name.
            if (logo != null && ImageValidation.IsSupportedImage(logo))
            {
                try
                {
                    var bmp = new BitmapImage();
                    using (var ms = new MemoryStream(logo))
                    {
                        bmp.BeginInit();
                        // OnLoad makes the decoder read all pixels during EndInit, which is needed
                        // because the stream is disposed as soon as the using block ends; Freeze
                        // then makes the bitmap read-only.
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.StreamSource = ms;
                        bmp.EndInit();
                        bmp.Freeze();
                    }
                    // LeftToRight on the image stops the right-to-left document from mirroring the
                    // logo.
                    var container = new BlockUIContainer(
                        new System.Windows.Controls.Image { Source = bmp, Height = 60, Stretch = System.Windows.Media.Stretch.Uniform, FlowDirection = FlowDirection.LeftToRight })
                    { TextAlignment = TextAlignment.Center };
                    doc.Blocks.Add(container);
                }
                catch { /* غیرمجاز/خراب */ }
            }

            doc.Blocks.Add(new Paragraph(new Run(clinicName))
            {
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 4, 0, 2),
            });
            doc.Blocks.Add(new Paragraph(new Run("فرم ناشناس پرونده روانشناختی (ویژه بازرسی بهزیستی)"))
            {
                FontSize = 13,
                TextAlignment = TextAlignment.Center,
                Foreground = Brushes.Gray,
                Margin = new Thickness(0, 0, 0, 12),
            });

            // Section 1 has no page break because it follows the header. AddField always prints
            // its label with a dash for a blank value, so all six demographic rows appear.
            AddPageTitle(doc, "بخش ۱ — اطلاعات عمومی ناشناس", false);
            AddField(doc, "جنسیت", demographics.Gender);
            AddField(doc, "سن", AgeText(demographics.BirthDate));
            AddField(doc, "تحصیلات", demographics.EducationLevel);
            AddField(doc, "شغل", demographics.Occupation);
            AddField(doc, "تأهل", MaritalText(demographics.MaritalStatus));
            AddField(doc, "نحوه ارجاع", demographics.ReferralSource);

            AddPageTitle(doc, "بخش ۲ — ارزیابی و تشخیص", true);
            // AddSection drops empty headings, so a null assessment produces a section 2 heading
            // with nothing under it.
            AddSection(doc, "شکایت اصلی", assessment?.ChiefComplaint);
            AddSection(doc, "شرح حال بیماری فعلی", assessment?.PresentIllness);
            AddSection(doc, "تاریخچه روانپزشکی", assessment?.PsychiatricHistory);
            AddSection(doc, "وضعیت طبی", assessment?.MedicalStatus);
            AddSection(doc, "سابقه خانوادگی", assessment?.FamilyHistory);
            AddSection(doc, "تاریخچه رشدی/اجتماعی", assessment?.DevelopmentalHistory);
            AddSection(doc, "آزمون‌ها و نتایج", assessment?.TestsResults);
            AddSection(doc, "معاینه وضعیت روانی", assessment?.MentalStatusExam);
            AddSection(doc, "تشخیص افتراقی", assessment?.DifferentialDiagnosis);
            AddSection(doc, "تشخیص نهایی", assessment?.FinalDiagnosis);
            AddSection(doc, "فرمول‌بندی", assessment?.Formulation);
            AddSection(doc, "برنامه درمانی", assessment?.TreatmentPlan);

            AddPageTitle(doc, "بخش ۳ — خلاصه جلسات مشاوره", true);
            // An empty session list prints a gray placeholder so section 3 is not left blank.
            if (soap.Count == 0)
            {
                doc.Blocks.Add(new Paragraph(new Run("— گزارش جلسه‌ای ثبت نشده —")) { Foreground = Brushes.Gray, FontSize = 12 });
            }
            else
            {
                foreach (var entry in soap)
                {
                    doc.Blocks.Add(new Paragraph(new Bold(new Run(entry.SessionLabel))) { FontSize = 13, Margin = new Thickness(0, 12, 0, 2) });
                    // Each field goes through AddSection, so blank fields are omitted and an entry
                    // with only blank fields shows just its label.
                    foreach (var field in entry.Fields)
                        AddSection(doc, field.Label, field.Value);
                }
            }

            return doc;
        }

        private static void AddPageTitle(FlowDocument doc, string title, bool breakBefore)
        {
            var para = new Paragraph(new Bold(new Run(title)))
            {
                // Page breaks take effect only when the document is paginated for printing.
                BreakPageBefore = breakBefore,
                FontSize = 15,
                Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#0F766E")!,
                Margin = new Thickness(0, 8, 0, 10),
            };
            doc.Blocks.Add(para);
        }

        private static void AddField(FlowDocument doc, string label, string value)
        {
            var para = new Paragraph { FontSize = 12, Margin = new Thickness(0, 2, 0, 2) };
            para.Inlines.Add(new Bold(new Run(label + ": ")));
            // A value that is null, empty or only spaces prints as a dash; other values are
            // trimmed.
            para.Inlines.Add(new Run(string.IsNullOrWhiteSpace(value) ? "—" : value.Trim()));
            doc.Blocks.Add(para);
        }

        private static string AgeText(DateTime? birthDate)
        {
            if (birthDate == null) return "—";
            var today = ClinicClock.Today;
            int age = today.Year - birthDate.Value.Year;
            // Age is the year difference minus one if this year's birthday has not come yet.
            // Example: birth in June, today in March 24 years later, 24 becomes 23.
            if (birthDate.Value.Date > today.AddYears(-age)) age--;
            // Math.Max keeps a future birth date from showing a negative age.
            return ToPersianDigits(Math.Max(0, age).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Maps the four stored marital codes to Persian words. Any other non-blank code is shown
        /// unchanged, and blank shows as a dash.
        /// </summary>
        private static string MaritalText(string? value) => value switch
        {
            "single" => "مجرد",
            "married" => "متأهل",
            "divorced" => "مطلقه",
            "widowed" => "بیوه",
            _ => string.IsNullOrWhiteSpace(value) ? "—" : value!,
        };

        /// <summary>
        /// Replaces each ASCII digit with its Persian digit one character at a time, so "23"
        /// becomes "۲۳"; other characters stay as they are.
        /// </summary>
        private static string ToPersianDigits(string value) =>
            value.Replace('0', '۰').Replace('1', '۱').Replace('2', '۲').Replace('3', '۳').Replace('4', '۴')
                 .Replace('5', '۵').Replace('6', '۶').Replace('7', '۷').Replace('8', '۸').Replace('9', '۹');

        private static void AddSection(FlowDocument doc, string title, string? content)
        {
            // Blank content adds neither heading nor body, so empty assessment fields leave no
            // trace in the report.
            if (string.IsNullOrWhiteSpace(content)) return;
            doc.Blocks.Add(new Paragraph(new Bold(new Run(title)))
            {
                FontSize = 12.5,
                Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#0F766E")!,
                Margin = new Thickness(0, 8, 0, 2),
            });
            doc.Blocks.Add(new Paragraph(new Run(content.Trim())) { FontSize = 12, Margin = new Thickness(0, 0, 0, 4) });
        }
    }
}
