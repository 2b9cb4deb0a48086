/*
 * Runs the services catalogue through SaveAsync, where a null id creates an entry and an existing
 * id edits it. The test checks trimming, code normalisation, the unique-code rule and the active
 * switch.
 */
using ClinicManager.Core.Interfaces;

namespace ClinicManager.Tests.Services.Jobs;

/// <summary>The clinic services catalogue through ClinicalServiceService as
/// ServiceFormDialog and ServicesView call it.</summary>
public sealed class ClinicServiceJobTests
{
    [Fact]
    public async Task Service_is_added_edited_under_its_own_code_refused_a_taken_code_and_switched_off()
    {
        using var host = new ServiceHost();
        var catalogue = host.Get<IClinicalServiceService>();

        var added = await catalogue.SaveAsync(new ClinicalServiceInput(null, " نوروفیدبک ", "۱۰۱", " ", 800_000, 45, 0, true));

        // Name trimmed, a code typed in Persian digits stored as 101, and a blank description
        // stored as null.
        Assert.Equal(("نوروفیدبک", "101", (string?)null), (added.Name, added.ServiceCode, added.Description));
        // Trimmed, this code equals the taken 101.
        await Assert.ThrowsAsync<ArgumentException>(() =>
            catalogue.SaveAsync(new ClinicalServiceInput(null, "تی‌دی‌سی‌اس", "101 ", null, 500_000, 30, 0, true)));
        // This input is refused as well.
        await Assert.ThrowsAsync<ArgumentException>(() =>
            catalogue.SaveAsync(new ClinicalServiceInput(null, "کوتاه", "", null, 500_000, 2, 0, true)));
        var edited = await catalogue.SaveAsync(new ClinicalServiceInput(added.Id, "نوروفیدبک", "101", null, 900_000, 45, 0, true));
        await catalogue.SetActiveAsync(added.Id, false);

        var stored = Assert.Single(await catalogue.GetAllAsync());
        // Create, edit and switch-off are three writes, leaving Version at 3.
        Assert.Equal((900_000m, false, 3), (stored.BaseFee, stored.IsActive, stored.Version));
        Assert.Equal(added.Id, edited.Id);
    }
}
