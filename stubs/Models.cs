// Part of the in-memory stand-in for the Synenor messaging server, used for local runs and tests.
namespace Synenor.Stubs;

// ---- Stored data ----

public sealed class Account
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string Email { get; init; }
    public required string Password { get; init; }
    public required string Username { get; init; }
    public required string DisplayName { get; set; }
    public string? About { get; set; }
    public string? MoodMessage { get; set; }
    public string? AvatarUrl { get; set; }
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public string CountryCode { get; set; } = "";
    public string Languages { get; set; } = "";
    public string Interests { get; set; } = "";
    public bool IsDiscoverableByUsername { get; set; } = true;
    public bool IsDiscoverableByProfile { get; set; }
    public string AboutVisibility { get; set; } = "Contacts";
    public string CountryVisibility { get; set; } = "Contacts";
    public string LanguagesVisibility { get; set; } = "Contacts";
    public string InterestsVisibility { get; set; } = "Contacts";
    public string ProfilePhotoVisibility { get; set; } = "Everyone";
}

public sealed record ContactRequestEntry(Guid Id, Guid FromId, Guid ToId, DateTimeOffset CreatedAt);

public sealed record BlockEntry(Guid BlockerId, Guid BlockedId, DateTimeOffset BlockedAt);

public sealed class DirectMessage
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid ConversationId { get; init; }
    public Guid SenderUserProfileId { get; init; }
    public Guid RecipientUserProfileId { get; init; }
    public string Content { get; init; } = "";
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? EditedAt { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
    public DateTimeOffset? DeletedAt { get; set; }
    public DateTimeOffset? DeliveredAt { get; set; }
    public DateTimeOffset? ReadAt { get; set; }

    public DirectMessageDto ToDto() => new(Id, ConversationId, SenderUserProfileId, RecipientUserProfileId,
        Content, CreatedAt, EditedAt, ExpiresAt, DeletedAt, DeliveredAt, ReadAt);
}

public sealed class Group
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string Name { get; set; }
    public string? Description { get; set; }
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public List<GroupMember> Members { get; } = [];
    public List<GroupMessage> Messages { get; } = [];

    public GroupMember? Member(Guid accountId) => Members.FirstOrDefault(m => m.AccountId == accountId);
}

public sealed class GroupMember
{
    public Guid AccountId { get; init; }
    public string Role { get; init; } = "Member";
    public DateTimeOffset JoinedAt { get; init; } = DateTimeOffset.UtcNow;
    public Guid? LastReadMessageId { get; set; }
    public DateTimeOffset? LastReadAt { get; set; }
}

public sealed class GroupMessage
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid SenderId { get; init; }
    public string? Text { get; init; }
    public string? AttachmentFileName { get; init; }
    public long? AttachmentSize { get; init; }
    public string? ContentType { get; init; }
    public byte[]? AttachmentBytes { get; init; }
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
}

public sealed class Call
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid CallerId { get; init; }
    public Guid CalleeId { get; init; }
    public CallType Type { get; init; }
    public CallState State { get; set; }
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? AnsweredAt { get; set; }

    public bool HasParty(Guid accountId) => CallerId == accountId || CalleeId == accountId;
    public Guid Other(Guid accountId) => CallerId == accountId ? CalleeId : CallerId;
    public CallSnapshot ToSnapshot() => new(Id, CallerId, CalleeId, Type, State, CreatedAt, AnsweredAt);
}

public sealed class GroupCall
{
    public Guid GroupId { get; init; }
    public CallType Type { get; init; }
    public List<Guid> Peers { get; } = [];
}

public sealed class FileTransfer
{
    public Guid Id { get; init; }
    public Guid SenderId { get; init; }
    public Guid RecipientId { get; init; }
    public string FileName { get; init; } = "";
    public long Length { get; init; }

    public bool HasParty(Guid accountId) => SenderId == accountId || RecipientId == accountId;
    public Guid Other(Guid accountId) => SenderId == accountId ? RecipientId : SenderId;
}

// ---- Wire shapes ----

public enum CallType { Voice = 0, Video = 1 }

public enum CallState { Ringing = 0, Connected = 1, Ended = 2 }

public sealed record LoginRequest(string? Email, string? Password);

public sealed record ProfileRequest(string? DisplayName, string? About);

public sealed record PrivacyRequest(string? CountryCode, string? Languages, string? Interests,
    bool IsDiscoverableByUsername, bool IsDiscoverableByProfile, string? AboutVisibility,
    string? CountryVisibility, string? LanguagesVisibility, string? InterestsVisibility,
    string? ProfilePhotoVisibility);

public sealed record ContactRequestBody(string? Username);

public sealed record SendMessageRequest(string? Content);

public sealed record GroupCreateRequest(string? Name, string? Description, Guid[]? MemberIds);

public sealed record GroupUpdateRequest(string? Name, string? Description);

public sealed record GroupMemberRequest(string? Recipient);

public sealed record GroupMessageRequest(string? Text);

public sealed record MeDto(Guid Id, string Email, string Username, string DisplayName, string? About,
    string? MoodMessage, string? AvatarUrl, DateTimeOffset CreatedAt, string CountryCode, string Languages,
    string Interests, bool IsDiscoverableByUsername, bool IsDiscoverableByProfile, string AboutVisibility,
    string CountryVisibility, string LanguagesVisibility, string InterestsVisibility,
    string ProfilePhotoVisibility);

public sealed record ContactDto(Guid UserProfileId, string Username, string DisplayName);

public sealed record IncomingRequestDto(Guid RequestId, Guid UserProfileId, string Username, string DisplayName,
    DateTimeOffset CreatedAt);

public sealed record BlockedDto(Guid UserProfileId, string Username, string DisplayName, DateTimeOffset BlockedAt);

public sealed record DirectMessageDto(Guid Id, Guid ConversationId, Guid SenderUserProfileId,
    Guid RecipientUserProfileId, string Content, DateTimeOffset CreatedAt, DateTimeOffset? EditedAt,
    DateTimeOffset? ExpiresAt, DateTimeOffset? DeletedAt, DateTimeOffset? DeliveredAt, DateTimeOffset? ReadAt);

public sealed record PeopleSearchResult(Guid Id, string Username, string DisplayName, string? AvatarUrl,
    string? MoodMessage, bool IsContact, string? About, string? CountryCode, string? Languages, string? Interests);

public sealed record PeopleSearchPage(List<PeopleSearchResult> Results, int Page, int PageSize, int TotalCount);

public sealed record GroupChatDto(Guid Id, string Name, string? Description, DateTimeOffset CreatedAt,
    bool CanManage, int MemberCount, int UnreadCount, bool UnreadMention);

public sealed record GroupChatMessageDto(Guid Id, string Sender, string? Text, string? AttachmentFileName,
    long? AttachmentSize, string? ContentType, bool HasAttachment, DateTimeOffset CreatedAt);

public sealed record GroupChatMemberDto(Guid UserProfileId, string Handle, string DisplayName, string Role,
    DateTimeOffset JoinedAt);

public sealed record GroupChatDetailDto(GroupChatDto Group, List<GroupChatMessageDto> Messages,
    List<GroupChatMemberDto> Members, int UnreadCount, string? LastReadMessageId, DateTimeOffset? LastReadAt);

public sealed record UpdateManifest(string Version, string InstallerUrl, string ReleaseNotes);

public sealed record CallSnapshot(Guid CallId, Guid CallerProfileId, Guid CalleeProfileId, CallType Type,
    CallState State, DateTimeOffset CreatedAt, DateTimeOffset? AnsweredAt);

public sealed record CallOperationResult(bool Succeeded, string? Error, CallSnapshot? Call);

public sealed record CallEndedNotification(Guid CallId, string Reason);

public sealed record WebRtcSignal(Guid CallId, Guid SenderProfileId, string Kind, string Payload);

public sealed record GroupCallPeer(Guid ProfileId, string DisplayName);

public sealed record GroupCallSignal(Guid GroupId, GroupCallPeer Sender, string Kind, string Payload);

public sealed record GroupCallSnapshot(Guid GroupId, CallType Type, GroupCallPeer[] Peers);

public sealed record DirectFileOffer(Guid Id, Guid SenderId, string SenderName, Guid RecipientId,
    string FileName, long Length);
