namespace Synenor.Desktop.Services;

/// <summary>
/// ToString supplies the list text when shown without a template, e.g. "Display Name (username)".
/// </summary>
public sealed class ContactRequest
{
    public Guid RequestId { get; set; }
    public Guid UserProfileId { get; set; }
    public string Username { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; }

    public override string ToString() => $"{DisplayName} ({Username})";
}
