/*
 * Holds the signed-in user's profile as the server returns it, including privacy and receipt
 * settings. Email and the name fields default to empty strings and the optional ones to null. The
 * audience settings are plain strings rather than enums.
 */
using System;

namespace Synenor.Desktop.Models;

public sealed class AuthenticatedUser
{
    public Guid Id { get; set; }
    public string Email { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? About { get; set; }
    public string? MoodMessage { get; set; }
    public string? AvatarUrl { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? Bio { get; set; }
    public string? PresenceVisibilityAudience { get; set; }
    public string? FollowingMeAudience { get; set; }
    public string? FindMeAudience { get; set; }
    public string? ContactRequestAudience { get; set; }
    public bool ShowDeliveryReceipts { get; set; }
    public bool ShowReadReceipts { get; set; }
}
