/*
 * Drives a WPF dialog in which the current user scores one staff member against a server-defined
 * list of criteria and, if their role allows it, sees that person's past evaluations. When the
 * window loads, three API reads run at once: the monthly lock status, the criteria and the
 * history. Each result is then applied on its own, so one failed read leaves the other sections
 * usable and adds one line to a combined error message. Editable rows feed a running total, and
 * TherapistEvaluationPresenter holds the WPF-free rules for validation, request building and text
 * formatting. A conflict response on submit triggers a full reload.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using ClinicManager.Api;
using ClinicManager.App.Helpers;
using ClinicManager.App.Services;
using ClinicManager.Core.Helpers;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Time;

namespace ClinicManager.App.Views.Therapists
{
    public partial class TherapistEvaluationDialog : Window
    {
        /// <summary>
        /// Rows for the read-only legend of the 1–5 scale; ApplyScaleLegend turns each star count
        /// into a five-character star string.
        /// </summary>
        private static readonly (int Stars, string Label)[] ScaleLabels =
        {
            (1, "بسیار ضعیف / عدم رعایت"),
            (2, "نیازمند بهبود"),
            (3, "قابل قبول / استاندارد"),
            (4, "خوب / بالاتر از استاندارد"),
            (5, "عالی / الگوی مطلوب"),
        };

        private readonly IApiClient _apiClient;
        private readonly int _targetUserId;
        private readonly int? _targetTherapistId;
        private readonly bool _canReadHistory;
        /// <summary>
        /// Bound to CriteriaList in display order, while _criteria keeps the list in the order the
        /// server returned it.
        /// </summary>
        private readonly ObservableCollection<EvaluationCriterionRow> _rows = new();

        /// <summary>
        /// Replaced by ApplyCriteria; validation, request building and history chip titles read it,
        /// so an empty list blocks submitting.
        /// </summary>
        private List<EvaluationCriterion> _criteria = new();

        public TherapistEvaluationDialog(IApiClient apiClient, Therapist therapist)
            : this(apiClient, therapist.UserId ?? 0, therapist.Id, therapist.FullName)
        {
        }

        public TherapistEvaluationDialog(IApiClient apiClient, int targetUserId, int? targetTherapistId, string? displayName)
        {
            InitializeComponent();
            _apiClient = apiClient;
            _targetUserId = targetUserId;
            _targetTherapistId = targetTherapistId;
            // Evaluated once at construction; if there is no auth service or no signed-in user,
            // history stays hidden for the whole life of the dialog.
            var currentUser = ((App)Application.Current).GetService<IAuthService>()?.GetCurrentUser();
            _canReadHistory = currentUser != null &&
                RoleAccess.CanManageTherapistEvaluations(currentUser.Role);
            TherapistNameText.Text = displayName;
            CriteriaList.ItemsSource = _rows;
            Loaded += async (_, _) => await LoadAsync();
        }

        private async Task LoadAsync()
        {
            ErrorText.Visibility = Visibility.Collapsed;
            LoadingOverlay.Visibility = Visibility.Visible;
            var failures = new List<string>();
            try
            {
                // All three requests are started before any await so that they run concurrently.
                Task<EvaluationLockStatus> lockStatusTask = _apiClient.GetEvaluationLockStatusForUserAsync(_targetUserId);
                Task<List<EvaluationCriterion>> criteriaTask = _apiClient.GetEvaluationCriteriaAsync();
                // When history may not be read or there is no therapist id, a completed empty task
                // stands in, so the await and apply steps below need no separate branch.
                Task<List<TherapistEvaluation>> historyTask = _canReadHistory && _targetTherapistId is { } therapistId
                    ? _apiClient.GetTherapistEvaluationsAsync(therapistId)
                    : Task.FromResult(new List<TherapistEvaluation>());

                try
                {
                    // Faults are swallowed here on purpose; awaiting each task again below
                    // rethrows only that task's own exception, which lets every section fail
                    // independently.
                    await Task.WhenAll(lockStatusTask, criteriaTask, historyTask);
                }
                catch
                {
                }

                ApplyScaleLegend();

                try
                {
                    // Must run before ApplyHistory, because history chips look up criterion titles
                    // and maxima in _criteria.
                    ApplyCriteria(await criteriaTask);
                }
                catch (Exception ex)
                {
                    failures.Add("شاخص های ارزیابی — " +
                        EvaluationFailureMessage.Describe(ex, EvaluationFailureMessage.Surface.ManagerReport));
                    FormPanel.Visibility = Visibility.Collapsed;
                }

                try
                {
                    ApplyLockStatus(await lockStatusTask);
                }
                catch (Exception ex)
                {
                    failures.Add("وضعیت قفل ماهانه خوانده نشد — " +
                        EvaluationFailureMessage.Describe(ex, EvaluationFailureMessage.Surface.ManagerReport) +
                        " تا وقتی مشخص نشده، اگر این ماه قبلاً ارزیابی ثبت شده باشد، ثبت دوباره رد می شود.");
                }

                try
                {
                    ApplyHistory(await historyTask);
                }
                catch (Exception ex)
                {
                    failures.Add("تاریخچه ارزیابی — " +
                        EvaluationFailureMessage.Describe(ex, EvaluationFailureMessage.Surface.ManagerReport));
                    // The empty list still sets section and empty-text visibility consistently
                    // after a failed history read.
                    ApplyHistory(new List<TherapistEvaluation>());
                }
            }
            finally
            {
                LoadingOverlay.Visibility = Visibility.Collapsed;
                if (failures.Count > 0)
                {
                    ShowError(string.Join(Environment.NewLine, failures));
                }
            }
        }

        private void ApplyLockStatus(EvaluationLockStatus status)
        {
            // The form and the locked panel are always toggled as opposites; the message is empty
            // when nothing is locked.
            var show = TherapistEvaluationPresenter.ShouldShowForm(status);
            FormPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            LockedPanel.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
            LockedMessageText.Text = TherapistEvaluationPresenter.BuildLockMessage(status);
        }

        private void ApplyCriteria(List<EvaluationCriterion> criteria)
        {
            _criteria = criteria;
            _rows.Clear();
            foreach (var criterion in criteria.OrderBy(c => c.DisplayOrder).ThenBy(c => c.Id))
            {
                var row = new EvaluationCriterionRow { Criterion = criterion };
                // Each row change recomputes the total, which depends on Score raising
                // PropertyChanged only when the value actually differs.
                row.PropertyChanged += (_, _) => UpdateTotal();
                _rows.Add(row);
            }

            UpdateTotal();
            var hasCriteria = criteria.Count > 0;
            EmptyCriteriaText.Visibility = hasCriteria ? Visibility.Collapsed : Visibility.Visible;
            CriteriaList.Visibility = hasCriteria ? Visibility.Visible : Visibility.Collapsed;
            // With no criteria there is nothing to score, so submitting stays disabled.
            SubmitButton.IsEnabled = hasCriteria;
        }

        private void UpdateTotal()
        {
            // Returns early if the named XAML element is not available yet.
            if (TotalScoreText == null)
            {
                return;
            }

            var total = _rows.Sum(r => r.Score);
            var totalMax = _rows.Sum(r => r.Criterion.MaxScore);
            // Example: scores 3 and 4 on two criteria with maxima of 5 show as "7 از 10" in
            // Persian digits; the dash appears when there are no rows or all maxima are zero.
            TotalScoreText.Text = totalMax > 0
                ? PersianCalendarHelper.ToPersianDigits(total.ToString()) + " از " + PersianCalendarHelper.ToPersianDigits(totalMax.ToString())
                : "—";
        }

        private void ApplyScaleLegend()
        {
            ScaleLegend.ItemsSource = ScaleLabels
                .Select(x => new
                {
                    Stars = new string('★', x.Stars) + new string('☆', 5 - x.Stars),
                    x.Label,
                })
                .ToList();
        }

        private void ApplyHistory(List<TherapistEvaluation> history)
        {
            HistorySection.Visibility = _canReadHistory ? Visibility.Visible : Visibility.Collapsed;
            NoHistoryText.Visibility = history.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Newest first; each entry is projected to an anonymous object with display strings
            // for the XAML templates.
            HistoryList.ItemsSource = history
                .OrderByDescending(e => e.EvaluatedAt)
                .Select(e => new
                {
                    Score = TherapistEvaluationPresenter.FormatOverallScore(e),
                    Date = TherapistEvaluationPresenter.FormatEvaluatedAt(e),
                    e.Notes,
                    Items = TherapistEvaluationPresenter.BuildItemChips(e, _criteria),
                })
                .ToList();
        }

        private async void Submit_Click(object sender, RoutedEventArgs e)
        {
            // Throws if two rows share a criterion Id. Every row is included, and a row that was
            // never touched keeps Score 0.
            var scores = _rows.ToDictionary(r => r.Criterion.Id, r => (decimal?)r.Score);
            if (!TherapistEvaluationPresenter.CanSubmit(_criteria, scores))
            {
                ToastService.Warning("امتیاز همه معیارها باید بین ۰ تا حداکثر مجاز همان معیار باشد.");
                return;
            }

            var request = TherapistEvaluationPresenter.BuildRequest(_targetUserId, NotesTextBox.Text, _criteria, scores);
            ErrorText.Visibility = Visibility.Collapsed;
            // Disabled while the request is in flight so that a double click cannot send the
            // evaluation twice.
            SubmitButton.IsEnabled = false;
            try
            {
                await _apiClient.CreateTherapistEvaluationAsync(request);
                ToastService.Success("ارزیابی با موفقیت ثبت شد.");
                DialogResult = true;
                Close();
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Conflict)
            {
                ShowError(ex.Message);
                // A conflict means the server refused the submission for this period, so the
                // dialog reloads lock status, criteria and history to show the current state.
                await LoadAsync();
            }
            catch (Exception ex)
            {
                ShowError("ثبت ارزیابی انجام نشد: " + ex.Message);
            }
            finally
            {
                // Runs after success, conflict or error alike and re-enables submitting only when
                // there are criteria to score.
                SubmitButton.IsEnabled = _criteria.Count > 0;
            }
        }

        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }

    /// <summary>
    /// View model for one editable criterion; the score starts at 0, which fails validation until
    /// the user sets it.
    /// </summary>
    internal class EvaluationCriterionRow : INotifyPropertyChanged
    {
        private int _score;

        public EvaluationCriterion Criterion { get; init; } = null!;

        public int Score
        {
            get => _score;
            set
            {
                if (_score == value) return;
                _score = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Score)));
            }
        }

        public string MaxScoreDisplay => TherapistEvaluationPresenter.FormatMaxScore(Criterion.MaxScore);

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// منطق نمایش ارزیابی درمانگر بدون WPF را از فرم جدا می کند تا با آزمون واحد قابل وارسی باشد.
    /// </summary>
    internal static class TherapistEvaluationPresenter
    {
        public static bool ShouldShowForm(EvaluationLockStatus lockStatus)
        {
            return !lockStatus.Locked;
        }

        public static string BuildLockMessage(EvaluationLockStatus lockStatus)
        {
            if (!lockStatus.Locked)
            {
                return string.Empty;
            }

            var period = string.IsNullOrWhiteSpace(lockStatus.PeriodLabel) ? "این ماه" : lockStatus.PeriodLabel;
            if (lockStatus.UnlockAt is not { } unlockAt)
            {
                return $"ارزیابی {period} برای این همکار توسط شما ثبت شده است.";
            }

            var localUnlock = unlockAt.Kind == DateTimeKind.Utc ? ClinicClock.FromUtc(unlockAt) : unlockAt;
            return $"ارزیابی {period} برای این همکار توسط شما ثبت شده است. " +
                $"ارزیابی ماه بعد از {PersianCalendarHelper.FormatFullDate(localUnlock)} ممکن است.";
        }

        public static bool IsScoreValid(decimal score, int maxScore)
        {
            // The range is inclusive at both ends: with a maximum of 5, scores 1 through 5 pass,
            // while 0 and 5.5 fail.
            return score >= 1m && score <= maxScore;
        }

        public static bool CanSubmit(IReadOnlyList<EvaluationCriterion> criteria, IReadOnlyDictionary<int, decimal?> scores)
        {
            // False for an empty criteria list; otherwise every criterion needs a score entry that
            // is non-null and in range, and extra keys in scores are ignored.
            return criteria.Count > 0 && criteria.All(c =>
                scores.TryGetValue(c.Id, out var score) && score is { } value && IsScoreValid(value, c.MaxScore));
        }

        public static TherapistEvaluationCreateRequest BuildRequest(
            int targetUserId,
            string? notes,
            IReadOnlyList<EvaluationCriterion> criteria,
            IReadOnlyDictionary<int, decimal?> scores)
        {
            var items = new List<TherapistEvaluationItemInput>();
            // Follows the order of the criteria list, not the rows, and skips criteria with no
            // score or a null one.
            foreach (var criterion in criteria)
            {
                if (scores.TryGetValue(criterion.Id, out var score) && score is { } value)
                {
                    items.Add(new TherapistEvaluationItemInput { CriterionId = criterion.Id, Score = value });
                }
            }

            return new TherapistEvaluationCreateRequest
            {
                TargetUserId = targetUserId,
                Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
                Items = items,
            };
        }

        public static List<EvaluationItemChip> BuildItemChips(
            TherapistEvaluation evaluation,
            IReadOnlyList<EvaluationCriterion>? criteria = null)
        {
            if (evaluation.Items == null || evaluation.Items.Count == 0)
            {
                return new List<EvaluationItemChip>();
            }

            // Indexer assignment means a duplicate Id keeps the last criterion instead of
            // throwing.
            var criteriaById = new Dictionary<int, EvaluationCriterion>();
            if (criteria != null)
            {
                foreach (var criterion in criteria)
                {
                    criteriaById[criterion.Id] = criterion;
                }
            }

            var result = new List<EvaluationItemChip>();
            foreach (var item in evaluation.Items)
            {
                // A title embedded in the item wins; the loaded criteria fill in a blank one, and
                // otherwise the fixed label for a removed criterion is used.
                var title = item.Criterion?.Title;
                if (string.IsNullOrWhiteSpace(title) && criteriaById.TryGetValue(item.CriterionId, out var known))
                {
                    title = known.Title;
                }

                // A maximum of 0, when it is unknown from either source, shows the score alone
                // without the "out of" part.
                var maxScore = item.Criterion?.MaxScore ?? (criteriaById.TryGetValue(item.CriterionId, out var caseCriterion) ? caseCriterion.MaxScore : 0);
                result.Add(new EvaluationItemChip
                {
                    Title = string.IsNullOrWhiteSpace(title) ? "شاخص حذف شده" : title,
                    ScoreDisplay = maxScore > 0
                        ? $"{PersianNumber.Trimmed(item.Score, 2)} از {PersianNumber.Trimmed(maxScore, 2)}"
                        : PersianNumber.Trimmed(item.Score, 2),
                });
            }

            return result;
        }

        public static string FormatOverallScore(TherapistEvaluation evaluation)
        {
            // A missing overall score displays as "-".
            return evaluation.OverallScore is not { } score
                ? "-"
                : PersianNumber.Trimmed(score, 2);
        }

        public static string FormatEvaluatedAt(TherapistEvaluation evaluation)
        {
            // Only UTC values are converted to clinic time, and Local or Unspecified values are
            // formatted as they are; BuildLockMessage treats UnlockAt the same way.
            var localDate = evaluation.EvaluatedAt.Kind == DateTimeKind.Utc
                ? ClinicClock.FromUtc(evaluation.EvaluatedAt)
                : evaluation.EvaluatedAt;
            return PersianCalendarHelper.FormatShortDate(localDate);
        }

        public static string FormatMaxScore(int maxScore)
        {
            return PersianCalendarHelper.ToPersianDigits(maxScore);
        }
    }

    /// <summary>
    /// Plain display data for one scored item in a history entry, produced by BuildItemChips.
    /// </summary>
    internal sealed class EvaluationItemChip
    {
        public string Title { get; set; } = string.Empty;

        public string ScoreDisplay { get; set; } = string.Empty;
    }
}
