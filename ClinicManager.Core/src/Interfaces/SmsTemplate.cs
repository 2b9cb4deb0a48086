namespace ClinicManager.Core.Interfaces;

/// <summary>
/// A message template served by the SMS provider; Content is the text sent.
/// </summary>
public class SmsTemplate
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
}
