/*
 * Counts of letters in total and by state: draft, pending approval, sent and archived.
 */
using ClinicManager.Core.Models;

namespace ClinicManager.Core.Interfaces;

public class LetterStats
{
    public int TotalLetters { get; set; }
    public int DraftLetters { get; set; }
    public int PendingApproval { get; set; }
    public int SentLetters { get; set; }
    public int ArchivedLetters { get; set; }
}
