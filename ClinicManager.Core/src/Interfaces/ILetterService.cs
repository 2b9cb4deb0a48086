/*
 * Declares the letter register: letter queries and create, update and delete, numbering by letter
 * type, a submit, approve, reject, send, deliver and archive workflow, templates with variable
 * substitution, attachments, history and recipients.
 */
using ClinicManager.Core.Models;

namespace ClinicManager.Core.Interfaces;

public interface ILetterService
{
    Task<List<Letter>> GetAllLettersAsync();

    Task<List<Letter>> SearchLettersAsync(string query);

    Task<List<Letter>> GetLettersByStatusAsync(LetterStatus status);

    Task<List<Letter>> GetLettersByTypeAsync(LetterType type);

    /// <summary>
    /// Both single-letter lookups can return null when the id is not found.
    /// </summary>
    Task<Letter?> GetLetterByIdAsync(int id);

    Task<Letter?> GetLetterWithDetailsAsync(int id);

    Task<Letter> CreateLetterAsync(Letter letter);

    Task<Letter> UpdateLetterAsync(Letter letter);

    /// <summary>
    /// Each delete method returns a bool.
    /// </summary>
    Task<bool> DeleteLetterAsync(int id);

    Task<LetterStats> GetLetterStatsAsync();

    /// <summary>
    /// Numbering takes a LetterType, so generated numbers can depend on the type.
    /// </summary>
    Task<string> GenerateLetterNumberAsync(LetterType type);

    /// <summary>
    /// Each workflow step takes a letter id and returns the resulting Letter.
    /// </summary>
    Task<Letter> SubmitForApprovalAsync(int letterId);

    /// <summary>
    /// Approval records both an id and a name for the approver. Rejection also requires a reason.
    /// </summary>
    Task<Letter> ApproveLetterAsync(int letterId, int approvedById, string approverName);

    Task<Letter> RejectLetterAsync(int letterId, int rejectedById, string rejectorName, string reason);

    /// <summary>
    /// Sending records a DeliveryMethod, and a tracking number is optional.
    /// </summary>
    Task<Letter> MarkAsSentAsync(int letterId, DeliveryMethod method, string? trackingNumber = null);

    Task<Letter> MarkAsDeliveredAsync(int letterId);

    Task<Letter> ArchiveLetterAsync(int letterId);

    Task<List<LetterTemplate>> GetAllTemplatesAsync();

    Task<List<LetterTemplate>> GetTemplatesByTypeAsync(LetterType type);

    Task<LetterTemplate?> GetTemplateByIdAsync(int id);

    Task<LetterTemplate> CreateTemplateAsync(LetterTemplate template);

    Task<LetterTemplate> UpdateTemplateAsync(LetterTemplate template);

    Task<bool> DeleteTemplateAsync(int id);

    /// <summary>
    /// Variables are passed as name-to-value pairs, and the filled-in text comes back as a string.
    /// </summary>
    Task<string> ApplyTemplateAsync(int templateId, Dictionary<string, string> variables);

    Task<LetterAttachment> AddAttachmentAsync(LetterAttachment attachment);

    Task<bool> RemoveAttachmentAsync(int attachmentId);

    Task<List<LetterAttachment>> GetAttachmentsByLetterAsync(int letterId);

    Task<List<LetterHistory>> GetLetterHistoryAsync(int letterId);

    Task<List<LetterRecipient>> GetAllRecipientsAsync();

    Task<List<LetterRecipient>> SearchRecipientsAsync(string query);

    Task<LetterRecipient> CreateRecipientAsync(LetterRecipient recipient);

    Task<LetterRecipient> UpdateRecipientAsync(LetterRecipient recipient);

    Task<bool> DeleteRecipientAsync(int id);
}
