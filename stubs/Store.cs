// Part of the in-memory stand-in for the Synenor messaging server, used for local runs and tests.
namespace Synenor.Stubs;

/// <summary>
/// Everything the stand-in server knows. Callers take Gate before reading or changing anything.
/// </summary>
public sealed class Store
{
    public object Gate { get; } = new();

    public List<Account> Accounts { get; } = [];
    public Dictionary<string, Guid> AccessTokens { get; } = [];
    public Dictionary<string, Guid> RefreshTokens { get; } = [];
    public HashSet<(Guid, Guid)> Contacts { get; } = [];
    public List<ContactRequestEntry> Requests { get; } = [];
    public List<BlockEntry> Blocks { get; } = [];
    public Dictionary<(Guid, Guid), Guid> Conversations { get; } = [];
    public List<DirectMessage> Messages { get; } = [];
    public List<Group> Groups { get; } = [];

    public Dictionary<Guid, HashSet<string>> PresenceConnections { get; } = [];
    public Dictionary<Guid, HashSet<string>> CallConnections { get; } = [];
    public Dictionary<Guid, Call> Calls { get; } = [];
    public Dictionary<Guid, GroupCall> GroupCalls { get; } = [];
    public Dictionary<Guid, FileTransfer> Files { get; } = [];

    public Store()
    {
        var ann = Seed("ann", "Ann Lee");
        var ben = Seed("ben", "Ben Ode");
        Seed("cai", "Cai Moss");
        Seed("dee", "Dee Park");
        AddContact(ann.Id, ben.Id);
    }

    private Account Seed(string username, string displayName)
    {
        var account = new Account
        {
            Email = $"{username}@synenor.test",
            Password = $"{username}-password",
            Username = username,
            DisplayName = displayName
        };
        Accounts.Add(account);
        return account;
    }

    public Account? Find(Guid id) => Accounts.FirstOrDefault(a => a.Id == id);

    public Account Get(Guid id) => Find(id) ?? throw new InvalidOperationException("Unknown account.");

    /// <summary>Finds an account by "username", "@username" or email, ignoring case and outer spaces.</summary>
    public Account? FindByHandle(string? value)
    {
        var text = (value ?? "").Trim();
        if (text.StartsWith('@'))
        {
            text = text[1..];
        }

        return text.Length == 0
            ? null
            : Accounts.FirstOrDefault(a =>
                string.Equals(a.Username, text, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(a.Email, text, StringComparison.OrdinalIgnoreCase));
    }

    public bool AreContacts(Guid a, Guid b) => Contacts.Contains((a, b));

    public void AddContact(Guid a, Guid b)
    {
        Contacts.Add((a, b));
        Contacts.Add((b, a));
    }

    public bool RemoveContact(Guid a, Guid b) => Contacts.Remove((a, b)) | Contacts.Remove((b, a));

    public List<Guid> ContactIdsOf(Guid id) => Contacts.Where(c => c.Item1 == id).Select(c => c.Item2).ToList();

    public bool IsBlockedEitherWay(Guid a, Guid b) =>
        Blocks.Any(x => (x.BlockerId == a && x.BlockedId == b) || (x.BlockerId == b && x.BlockedId == a));

    public bool IsOnline(Guid id) => PresenceConnections.ContainsKey(id);

    public Guid ConversationId(Guid a, Guid b)
    {
        var key = a.CompareTo(b) < 0 ? (a, b) : (b, a);
        if (!Conversations.TryGetValue(key, out var id))
        {
            id = Guid.NewGuid();
            Conversations[key] = id;
        }

        return id;
    }

    /// <summary>The group, or null when it does not exist or the account is not a member.</summary>
    public Group? GroupFor(Guid groupId, Guid accountId) =>
        Groups.FirstOrDefault(g => g.Id == groupId && g.Member(accountId) is not null);

    public static MeDto ToMe(Account a) => new(a.Id, a.Email, a.Username, a.DisplayName, a.About, a.MoodMessage,
        a.AvatarUrl, a.CreatedAt, a.CountryCode, a.Languages, a.Interests, a.IsDiscoverableByUsername,
        a.IsDiscoverableByProfile, a.AboutVisibility, a.CountryVisibility, a.LanguagesVisibility,
        a.InterestsVisibility, a.ProfilePhotoVisibility);

    public PeopleSearchResult ToPerson(Account a, Guid viewerId)
    {
        var isContact = AreContacts(viewerId, a.Id);

        string? Visible(string? value, string visibility) =>
            string.IsNullOrEmpty(value) ? null
            : visibility == "Everyone" || (visibility == "Contacts" && isContact) ? value
            : null;

        return new PeopleSearchResult(a.Id, a.Username, a.DisplayName, a.AvatarUrl, a.MoodMessage, isContact,
            Visible(a.About, a.AboutVisibility), Visible(a.CountryCode, a.CountryVisibility),
            Visible(a.Languages, a.LanguagesVisibility), Visible(a.Interests, a.InterestsVisibility));
    }

    public GroupChatDto ToGroupChat(Group group, Guid viewerId)
    {
        var member = group.Member(viewerId)!;
        var unread = Unread(group, member);
        var mention = "@" + Get(viewerId).Username;
        return new GroupChatDto(group.Id, group.Name, group.Description, group.CreatedAt,
            member.Role == "Owner", group.Members.Count, unread.Count,
            unread.Any(m => m.Text?.Contains(mention, StringComparison.OrdinalIgnoreCase) == true));
    }

    /// <summary>Messages by others after the member's last read message.</summary>
    public static List<GroupMessage> Unread(Group group, GroupMember member)
    {
        var lastRead = group.Messages.FindIndex(m => m.Id == member.LastReadMessageId);
        return group.Messages.Skip(lastRead + 1).Where(m => m.SenderId != member.AccountId).ToList();
    }

    public GroupChatMessageDto ToGroupMessage(GroupMessage m) => new(m.Id, Get(m.SenderId).DisplayName, m.Text,
        m.AttachmentFileName, m.AttachmentSize, m.ContentType, m.AttachmentBytes is not null, m.CreatedAt);

    public GroupChatMemberDto ToGroupMember(GroupMember m)
    {
        var account = Get(m.AccountId);
        return new GroupChatMemberDto(account.Id, account.Username, account.DisplayName, m.Role, m.JoinedAt);
    }

    public GroupCallPeer ToPeer(Guid id) => new(id, Get(id).DisplayName);
}
