using System.Globalization;
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Time;

namespace ClinicManager.Tests.Services.Jobs;

/// <summary>Job 17: letters, as LettersView, LetterEditorDialog and LetterDetailDialog drive them.</summary>
public class LetterJobTests
{
    [Fact]
    public async Task Letters_are_numbered_in_sequence_per_type_and_year_written_sent_and_then_closed_to_edits()
    {
        using var host = new ServiceHost();
        await JobSeed.SignInAdminAsync(host);
        var letters = host.Get<ILetterService>();
        var year = new PersianCalendar().GetYear(ClinicClock.Now);

        // The server is unreachable, so numbers come from the local sequence of each type.
        Assert.Equal($"ارج/{year}/0001", await letters.GenerateLetterNumberAsync(LetterType.Referral));
        Assert.Equal($"ارج/{year}/0002", await letters.GenerateLetterNumberAsync(LetterType.Referral));
        Assert.Equal($"گز/{year}/0001", await letters.GenerateLetterNumberAsync(LetterType.Report));

        var letter = await letters.CreateLetterAsync(new Letter
        {
            Title = "ارجاع به روانپزشک", Body = "با سلام، مراجع جهت ارزیابی دارویی معرفی می‌گردد.", LetterType = LetterType.Referral,
            LetterNumber = $"ارج/{year}/0003", RecipientName = "دکتر شریفی", Date = ClinicClock.Today
        });
        Assert.Equal(LetterStatus.Draft, letter.Status);
        letter.Body += " با تشکر";
        await letters.UpdateLetterAsync(letter);
        await letters.MarkAsSentAsync(letter.Id, DeliveryMethod.Email);

        var sent = await letters.GetLetterWithDetailsAsync(letter.Id);
        Assert.Equal((LetterStatus.Sent, $"ارج/{year}/0003"), (sent!.Status, sent.LetterNumber));
        Assert.EndsWith("با تشکر", sent.Body);
        Assert.Equal(3, (await letters.GetLetterHistoryAsync(letter.Id)).Count);
        await Assert.ThrowsAsync<ArgumentException>(() => letters.UpdateLetterAsync(sent));
        await Assert.ThrowsAsync<ArgumentException>(() => letters.MarkAsSentAsync(letter.Id, DeliveryMethod.Email));
        Assert.Equal(1, (await letters.GetLetterStatsAsync()).SentLetters);
    }
}
