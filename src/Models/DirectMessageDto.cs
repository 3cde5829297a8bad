/*
 * Carries one direct message as the server sends it, for example in the presence hub's
 * MessageReceived event. Sender and recipient are user profile ids, and the nullable timestamps
 * may be absent.
 */
using System;

namespace Synenor.Desktop.Models;

public sealed class DirectMessageDto
{
    public Guid Id { get; set; }
    public Guid ConversationId { get; set; }
    public Guid SenderUserProfileId { get; set; }
    public Guid RecipientUserProfileId { get; set; }
    public string Content { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? EditedAt { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
    public DateTimeOffset? DeletedAt { get; set; }
    public DateTimeOffset? DeliveredAt { get; set; }
    public DateTimeOffset? ReadAt { get; set; }
}
