namespace Synenor.Desktop.Services;

/// <summary>
/// Blocked entries are addressed by UserProfileId and carry no request id.
/// </summary>
public sealed class BlockedContact
{
    public Guid UserProfileId { get; set; }
    public string Username { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public DateTimeOffset BlockedAt { get; set; }

    public override string ToString() => $"{DisplayName} ({Username})";
}
