using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;
using ClinicManager.Services;

namespace ClinicManager.Tests.Services.Jobs;

/// <summary>Letters, as LettersView, LetterEditorDialog and LetterDetailDialog drive them.</summary>
public class LetterJobTests
{
    [Fact]
    public async Task Letters_are_numbered_in_sequence_per_type_and_year_written_sent_and_then_closed_to_edits()
    {
        var server = new LetterServer();
        using var host = new ServiceHost(server);
        await JobSeed.SignInAdminAsync(host);
        var letters = host.Get<ILetterService>();
        var year = new PersianCalendar().GetYear(ClinicClock.Now);

        // Offline, numbers come from the local sequence of each type.
        Assert.Equal($"ارج/{year}/0001", await letters.GenerateLetterNumberAsync(LetterType.Referral));
        Assert.Equal($"ارج/{year}/0002", await letters.GenerateLetterNumberAsync(LetterType.Referral));
        Assert.Equal($"گز/{year}/0001", await letters.GenerateLetterNumberAsync(LetterType.Report));

        var letter = await letters.CreateLetterAsync(new Letter
        {
            Title = "ارجاع به روانپزشک", Body = "با سلام، مراجع جهت ارزیابی دارویی معرفی می‌گردد.", LetterType = LetterType.Referral,
            RecipientName = "دکتر شریفی", Date = ClinicClock.Today
        });
        Assert.Equal(LetterStatus.Draft, letter.Status);
        letter.Body += " با تشکر";
        await letters.UpdateLetterAsync(letter);
        // Written without a number, the letter takes the next one when it is sent.
        await letters.MarkAsSentAsync(letter.Id, DeliveryMethod.Email);

        var sent = await letters.GetLetterWithDetailsAsync(letter.Id);
        Assert.Equal((LetterStatus.Sent, $"ارج/{year}/0003"), (sent!.Status, sent.LetterNumber));
        Assert.EndsWith("با تشکر", sent.Body);
        Assert.Equal(3, (await letters.GetLetterHistoryAsync(letter.Id)).Count);
        await Assert.ThrowsAsync<ArgumentException>(() => letters.UpdateLetterAsync(sent));
        await Assert.ThrowsAsync<ArgumentException>(() => letters.MarkAsSentAsync(letter.Id, DeliveryMethod.Email));
        Assert.Equal(1, (await letters.GetLetterStatsAsync()).SentLetters);

        // Online, the server's list holds another clinic device's letter on the same Id as this
        // unpushed one: that letter is not taken over, and a letter on a free Id is cached.
        server.Letters.Add(new { id = letter.Id, local_id = Guid.NewGuid(), title = "گواهی حضور", letter_number = "گو/1/0009", recipient_name = "بیمه" });
        server.Letters.Add(new { id = letter.Id + 1, local_id = Guid.NewGuid(), title = "گزارش پیشرفت", letter_number = "گز/1/0001", recipient_name = "مدرسه" });
        await host.Get<OfflineFirstSaveService>().RefreshConnectionAsync();
        var listed = await letters.GetAllLettersAsync();
        var own = Assert.Single(listed, l => l.LocalId == letter.LocalId);
        Assert.Equal(("ارجاع به روانپزشک", $"ارج/{year}/0003", "دکتر شریفی", SyncStatus.Pending), (own.Title, own.LetterNumber, own.RecipientName, own.SyncStatus));
        Assert.Equal(2, listed.Count);
    }

    [Fact]
    public async Task Only_a_manager_rejects_a_letter_waiting_for_approval()
    {
        using var host = new ServiceHost();
        await JobSeed.SignInAdminAsync(host);
        var letters = host.Get<ILetterService>();
        var letter = await letters.CreateLetterAsync(new Letter { Title = "گواهی حضور", Body = "متن", LetterType = LetterType.Report, Date = ClinicClock.Today });
        await letters.SubmitForApprovalAsync(letter.Id);
        await JobSeed.SignInReceptionAsync(host);

        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => letters.RejectLetterAsync(letter.Id, 2, "پذیرش", "ناقص"));
        Assert.Equal(LetterStatus.PendingApproval, (await letters.GetLetterWithDetailsAsync(letter.Id))!.Status);
    }

    /// <summary>The clinic's server: health and the letters list; anything else is not found.</summary>
    private sealed class LetterServer : HttpMessageHandler
    {
        public List<object> Letters { get; } = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var path = request.RequestUri!.AbsolutePath;
            if (path.EndsWith("/health")) return Json(new { status = "ok" });
            if (path.EndsWith("/letters/")) return Json(new { items = Letters, total = Letters.Count });
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
        }

        private static Task<HttpResponseMessage> Json(object body) => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
        });
    }
}
