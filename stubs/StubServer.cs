// Part of the in-memory stand-in for the Synenor messaging server, used for local runs and tests.
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;

namespace Synenor.Stubs;

public static class StubServer
{
    private const int MaxAttachmentBytes = 10 * 1024 * 1024;
    private const int MaxUploadRequestBytes = 32 * 1024 * 1024;
    private static readonly string[] Visibilities = ["Private", "Contacts", "Everyone"];

    /// <summary>Builds a server with its own fresh store. The caller runs or starts it.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var store = new Store();
        builder.Services.AddSingleton(store);
        builder.Services.AddSignalR();

        var app = builder.Build();
        app.UseWebSockets();
        // A newer build's .appinstaller and package, put in the folder that Update:Folder names,
        // are served under /downloads/, where latest.json points the update check.
        if (app.Configuration["Update:Folder"] is { } updateFolder)
        {
            var types = new FileExtensionContentTypeProvider();
            types.Mappings[".appinstaller"] = "application/appinstaller";
            types.Mappings[".msix"] = "application/msix";
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(Path.GetFullPath(updateFolder)),
                RequestPath = "/downloads",
                ContentTypeProvider = types
            });
        }

        app.Use(async (context, next) =>
        {
            if (NeedsToken(context.Request.Path))
            {
                var accountId = FindAccount(context, store);
                if (accountId is null)
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }

                context.User = new ClaimsPrincipal(new ClaimsIdentity(
                    [new Claim(ClaimTypes.NameIdentifier, accountId.Value.ToString("D"))], "Bearer"));
            }

            await next();
        });

        MapIdentityAndAccount(app);
        MapContacts(app);
        MapMessages(app);
        MapPeople(app);
        MapGroups(app);

        app.MapGet("/downloads/latest.json", (HttpRequest request, IConfiguration config) => new UpdateManifest(
            config["Update:Version"] ?? "1.0.0.0",
            $"{request.Scheme}://{request.Host}/downloads/Synenor.appinstaller",
            config["Update:ReleaseNotes"] ?? "No changes."));

        app.MapHub<PresenceHub>("/hubs/presence");
        app.MapHub<CallsHub>("/hubs/calls");
        return app;
    }

    private static bool NeedsToken(PathString path) =>
        path.StartsWithSegments("/hubs") ||
        (path.StartsWithSegments("/api") && !path.StartsWithSegments("/api/identity/login"));

    private static Guid? FindAccount(HttpContext context, Store store)
    {
        string? token = null;
        var header = context.Request.Headers.Authorization.ToString();
        if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            token = header["Bearer ".Length..].Trim();
        }
        else if (context.Request.Path.StartsWithSegments("/hubs"))
        {
            token = context.Request.Query["access_token"].ToString();
        }

        if (string.IsNullOrEmpty(token))
        {
            return null;
        }

        lock (store.Gate)
        {
            return store.AccessTokens.TryGetValue(token, out var id) ? id : null;
        }
    }

    private static Guid Me(HttpContext context) =>
        Guid.Parse(context.User.FindFirstValue(ClaimTypes.NameIdentifier)!);

    private static IResult ContactError(int status, string message) =>
        Results.Json(new { errors = new[] { message } }, statusCode: status);

    private static IResult GroupError(int status, string message) =>
        Results.Json(new { error = message }, statusCode: status);

    /// <summary>The refusal for a trimmed group name that is empty or too long, else null.</summary>
    private static IResult? GroupNameError(string name) =>
        name.Length == 0 ? GroupError(400, "Enter a group name.")
        : name.Length > 100 ? GroupError(400, "Group name cannot be longer than 100 characters.")
        : null;

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    // ---- Authentication and account ----

    private static void MapIdentityAndAccount(WebApplication app)
    {
        app.MapPost("/api/identity/login", (LoginRequest body, Store store) =>
        {
            lock (store.Gate)
            {
                var account = store.Accounts.FirstOrDefault(a =>
                    string.Equals(a.Email, body.Email?.Trim(), StringComparison.OrdinalIgnoreCase));
                if (account is null || account.Password != body.Password)
                {
                    return Results.Unauthorized();
                }

                var accessToken = NewToken();
                var refreshToken = NewToken();
                store.AccessTokens[accessToken] = account.Id;
                store.RefreshTokens[refreshToken] = account.Id;
                return Results.Ok(new { tokenType = "Bearer", accessToken, refreshToken, expiresIn = 3600 });
            }
        });

        app.MapGet("/api/account/me", (HttpContext context, Store store) =>
        {
            lock (store.Gate)
            {
                return Store.ToMe(store.Get(Me(context)));
            }
        });

        app.MapPut("/api/account/profile", (HttpContext context, ProfileRequest body, Store store) =>
        {
            var displayName = (body.DisplayName ?? "").Trim();
            if (displayName.Length == 0)
            {
                return GroupError(400, "Display name cannot be empty.");
            }

            if (displayName.Length > 80)
            {
                return GroupError(400, "Display name cannot be longer than 80 characters.");
            }

            if (body.About?.Length > 500)
            {
                return GroupError(400, "About cannot be longer than 500 characters.");
            }

            lock (store.Gate)
            {
                var account = store.Get(Me(context));
                account.DisplayName = displayName;
                account.About = string.IsNullOrWhiteSpace(body.About) ? null : body.About.Trim();
                return Results.Ok(Store.ToMe(account));
            }
        });

        app.MapPut("/api/account/me/profile-privacy", (HttpContext context, PrivacyRequest body, Store store) =>
        {
            var country = (body.CountryCode ?? "").Trim();
            if (country.Length > 0 && (country.Length != 2 || !country.All(char.IsAsciiLetter)))
            {
                return GroupError(400, "Country code must be two letters.");
            }

            string?[] visibilities = [body.AboutVisibility, body.CountryVisibility, body.LanguagesVisibility,
                body.InterestsVisibility, body.ProfilePhotoVisibility];
            if (visibilities.Any(v => !Visibilities.Contains(v)))
            {
                return GroupError(400, "Visibility must be Private, Contacts or Everyone.");
            }

            lock (store.Gate)
            {
                var account = store.Get(Me(context));
                account.CountryCode = country.ToUpperInvariant();
                account.Languages = body.Languages ?? "";
                account.Interests = body.Interests ?? "";
                account.IsDiscoverableByUsername = body.IsDiscoverableByUsername;
                account.IsDiscoverableByProfile = body.IsDiscoverableByProfile;
                account.AboutVisibility = body.AboutVisibility!;
                account.CountryVisibility = body.CountryVisibility!;
                account.LanguagesVisibility = body.LanguagesVisibility!;
                account.InterestsVisibility = body.InterestsVisibility!;
                account.ProfilePhotoVisibility = body.ProfilePhotoVisibility!;
                return Results.Ok(Store.ToMe(account));
            }
        });
    }

    // ---- Contacts ----

    private static void MapContacts(WebApplication app)
    {
        app.MapGet("/api/contacts", (HttpContext context, Store store) =>
        {
            lock (store.Gate)
            {
                return store.ContactIdsOf(Me(context))
                    .Select(store.Get)
                    .OrderBy(a => a.DisplayName, StringComparer.OrdinalIgnoreCase)
                    .Select(a => new ContactDto(a.Id, a.Username, a.DisplayName))
                    .ToList();
            }
        });

        app.MapGet("/api/contacts/requests/incoming", (HttpContext context, Store store) =>
        {
            var me = Me(context);
            lock (store.Gate)
            {
                return store.Requests
                    .Where(r => r.ToId == me)
                    .Select(r =>
                    {
                        var from = store.Get(r.FromId);
                        return new IncomingRequestDto(r.Id, from.Id, from.Username, from.DisplayName, r.CreatedAt);
                    })
                    .ToList();
            }
        });

        app.MapPost("/api/contacts/requests", (HttpContext context, ContactRequestBody body, Store store) =>
        {
            var me = Me(context);
            if (string.IsNullOrWhiteSpace(body.Username))
            {
                return ContactError(400, "Enter a username or email address.");
            }

            lock (store.Gate)
            {
                var other = store.FindByHandle(body.Username);
                if (other is null)
                {
                    return ContactError(404, "No Synenor account matches that username or email.");
                }

                if (other.Id == me)
                {
                    return ContactError(400, "You cannot add yourself.");
                }

                if (store.IsBlockedEitherWay(me, other.Id))
                {
                    return ContactError(403, "You cannot send a contact request to this person.");
                }

                if (store.AreContacts(me, other.Id))
                {
                    return ContactError(400, "You are already contacts.");
                }

                if (store.Requests.Any(r => (r.FromId == me && r.ToId == other.Id) ||
                                            (r.FromId == other.Id && r.ToId == me)))
                {
                    return ContactError(400, "A contact request is already pending.");
                }

                var request = new ContactRequestEntry(Guid.NewGuid(), me, other.Id, DateTimeOffset.UtcNow);
                store.Requests.Add(request);
                return Results.Ok(new { requestId = request.Id });
            }
        });

        app.MapPost("/api/contacts/requests/{requestId:guid}/accept",
            async (HttpContext context, Guid requestId, Store store, IHubContext<PresenceHub> presence) =>
            {
                var me = Me(context);
                ContactRequestEntry? request;
                lock (store.Gate)
                {
                    request = store.Requests.FirstOrDefault(r => r.Id == requestId && r.ToId == me);
                    if (request is not null)
                    {
                        store.Requests.Remove(request);
                        store.AddContact(request.FromId, me);
                    }
                }

                if (request is null)
                {
                    return ContactError(404, "That contact request was not found.");
                }

                await ContactsChanged(presence, me, request.FromId);
                return Results.Ok();
            });

        app.MapDelete("/api/contacts/requests/{requestId:guid}", (HttpContext context, Guid requestId, Store store) =>
        {
            var me = Me(context);
            lock (store.Gate)
            {
                return store.Requests.RemoveAll(r => r.Id == requestId && r.ToId == me) > 0
                    ? Results.Ok()
                    : ContactError(404, "That contact request was not found.");
            }
        });

        app.MapDelete("/api/contacts/{userProfileId:guid}",
            async (HttpContext context, Guid userProfileId, Store store, IHubContext<PresenceHub> presence) =>
            {
                var me = Me(context);
                bool removed;
                lock (store.Gate)
                {
                    removed = store.RemoveContact(me, userProfileId);
                }

                if (!removed)
                {
                    return ContactError(404, "That person is not in your contacts.");
                }

                await ContactsChanged(presence, me, userProfileId);
                return Results.Ok();
            });

        app.MapGet("/api/contacts/blocked", (HttpContext context, Store store) =>
        {
            var me = Me(context);
            lock (store.Gate)
            {
                return store.Blocks
                    .Where(b => b.BlockerId == me)
                    .Select(b =>
                    {
                        var other = store.Get(b.BlockedId);
                        return new BlockedDto(other.Id, other.Username, other.DisplayName, b.BlockedAt);
                    })
                    .ToList();
            }
        });

        app.MapPost("/api/contacts/blocked/{userProfileId:guid}",
            async (HttpContext context, Guid userProfileId, Store store, IHubContext<PresenceHub> presence) =>
            {
                var me = Me(context);
                lock (store.Gate)
                {
                    if (store.Find(userProfileId) is null)
                    {
                        return ContactError(404, "That person was not found.");
                    }

                    if (userProfileId == me)
                    {
                        return ContactError(400, "You cannot block yourself.");
                    }

                    if (store.Blocks.Any(b => b.BlockerId == me && b.BlockedId == userProfileId))
                    {
                        return ContactError(400, "Already blocked.");
                    }

                    store.Blocks.Add(new BlockEntry(me, userProfileId, DateTimeOffset.UtcNow));
                    store.RemoveContact(me, userProfileId);
                    store.Requests.RemoveAll(r => (r.FromId == me && r.ToId == userProfileId) ||
                                                  (r.FromId == userProfileId && r.ToId == me));
                }

                await ContactsChanged(presence, me, userProfileId);
                return Results.Ok();
            });

        app.MapDelete("/api/contacts/blocked/{userProfileId:guid}",
            async (HttpContext context, Guid userProfileId, Store store, IHubContext<PresenceHub> presence) =>
            {
                var me = Me(context);
                bool removed;
                lock (store.Gate)
                {
                    removed = store.Blocks.RemoveAll(b => b.BlockerId == me && b.BlockedId == userProfileId) > 0;
                }

                if (!removed)
                {
                    return ContactError(404, "That person is not blocked.");
                }

                await ContactsChanged(presence, me, userProfileId);
                return Results.Ok();
            });
    }

    private static Task ContactsChanged(IHubContext<PresenceHub> presence, Guid a, Guid b) =>
        presence.Clients.Users([a.ToString(), b.ToString()]).SendAsync("ContactsChanged");

    // ---- Direct messages ----

    private static void MapMessages(WebApplication app)
    {
        app.MapGet("/api/messages/unread", (HttpContext context, Store store) =>
        {
            var me = Me(context);
            lock (store.Gate)
            {
                return store.Messages
                    .Where(m => m.RecipientUserProfileId == me && m.ReadAt is null)
                    .GroupBy(m => m.SenderUserProfileId)
                    .ToDictionary(g => g.Key, g => g.Count());
            }
        });

        app.MapGet("/api/messages/{contactId:guid}", (HttpContext context, Guid contactId, int? take, Store store) =>
        {
            var me = Me(context);
            var count = Math.Clamp(take ?? 50, 1, 200);
            lock (store.Gate)
            {
                return store.Messages
                    .Where(m => (m.SenderUserProfileId == me && m.RecipientUserProfileId == contactId) ||
                                (m.SenderUserProfileId == contactId && m.RecipientUserProfileId == me))
                    .TakeLast(count)
                    .Select(m => m.ToDto())
                    .ToList();
            }
        });

        app.MapPost("/api/messages/{contactId:guid}",
            async (HttpContext context, Guid contactId, SendMessageRequest body, Store store,
                IHubContext<PresenceHub> presence) =>
            {
                var me = Me(context);
                if (string.IsNullOrWhiteSpace(body.Content))
                {
                    return Results.Text("Message cannot be empty.", statusCode: 400);
                }

                if (body.Content.Length > 4000)
                {
                    return Results.Text("Message cannot be longer than 4000 characters.", statusCode: 400);
                }

                DirectMessageDto dto;
                lock (store.Gate)
                {
                    if (!store.AreContacts(me, contactId))
                    {
                        return Results.Text("You can only message your contacts.", statusCode: 403);
                    }

                    var message = new DirectMessage
                    {
                        ConversationId = store.ConversationId(me, contactId),
                        SenderUserProfileId = me,
                        RecipientUserProfileId = contactId,
                        Content = body.Content
                    };
                    message.DeliveredAt = store.IsOnline(contactId) ? message.CreatedAt : null;
                    store.Messages.Add(message);
                    dto = message.ToDto();
                }

                await presence.Clients.User(contactId.ToString()).SendAsync("MessageReceived", dto);
                return Results.Ok(dto);
            });

        app.MapPost("/api/messages/{contactId:guid}/read/{messageId:guid}",
            (HttpContext context, Guid contactId, Guid messageId, Store store) =>
            {
                var me = Me(context);
                lock (store.Gate)
                {
                    var target = store.Messages.FirstOrDefault(m => m.Id == messageId &&
                        m.SenderUserProfileId == contactId && m.RecipientUserProfileId == me);
                    if (target is null)
                    {
                        return Results.NotFound();
                    }

                    var now = DateTimeOffset.UtcNow;
                    foreach (var m in store.Messages.Where(m => m.SenderUserProfileId == contactId &&
                                 m.RecipientUserProfileId == me && m.CreatedAt <= target.CreatedAt && m.ReadAt is null))
                    {
                        m.ReadAt = now;
                    }

                    return Results.Ok();
                }
            });
    }

    // ---- People search ----

    private static void MapPeople(WebApplication app)
    {
        app.MapGet("/api/people/search",
            (HttpContext context, string? query, string? country, string? language, string? interest, int? page,
                Store store) =>
            {
                var me = Me(context);
                var pageNumber = Math.Max(page ?? 1, 1);
                static bool InList(string list, string item) => list.Split(',')
                    .Any(x => string.Equals(x.Trim(), item.Trim(), StringComparison.OrdinalIgnoreCase));

                lock (store.Gate)
                {
                    var matches = store.Accounts.Where(a => a.Id != me && !store.IsBlockedEitherWay(me, a.Id));
                    if (!string.IsNullOrWhiteSpace(query) || new[] { country, language, interest }.All(string.IsNullOrWhiteSpace))
                    {
                        var q = query?.Trim() ?? "";
                        matches = matches.Where(a => a.IsDiscoverableByUsername &&
                            (a.Username.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                             a.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase)));
                    }

                    if (!string.IsNullOrWhiteSpace(country))
                    {
                        matches = matches.Where(a => a.IsDiscoverableByProfile &&
                            string.Equals(a.CountryCode, country.Trim(), StringComparison.OrdinalIgnoreCase));
                    }

                    if (!string.IsNullOrWhiteSpace(language))
                    {
                        matches = matches.Where(a => a.IsDiscoverableByProfile && InList(a.Languages, language));
                    }

                    if (!string.IsNullOrWhiteSpace(interest))
                    {
                        matches = matches.Where(a => a.IsDiscoverableByProfile && InList(a.Interests, interest));
                    }

                    var all = matches.OrderBy(a => a.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
                    var results = all.Skip((pageNumber - 1) * 20).Take(20).Select(a => store.ToPerson(a, me)).ToList();
                    return new PeopleSearchPage(results, pageNumber, 20, all.Count);
                }
            });

        app.MapGet("/api/people/{username}", (HttpContext context, string username, Store store) =>
        {
            var me = Me(context);
            lock (store.Gate)
            {
                var account = store.Accounts.FirstOrDefault(a =>
                    string.Equals(a.Username, username, StringComparison.OrdinalIgnoreCase));
                return account is null || store.IsBlockedEitherWay(me, account.Id)
                    ? Results.NotFound()
                    : Results.Ok(store.ToPerson(account, me));
            }
        });
    }

    // ---- Group chats ----

    private static void MapGroups(WebApplication app)
    {
        app.MapGet("/api/groups", (HttpContext context, Store store) =>
        {
            var me = Me(context);
            lock (store.Gate)
            {
                return store.Groups
                    .Where(g => g.Member(me) is not null)
                    .OrderByDescending(g => g.Messages.Count > 0 ? g.Messages[^1].CreatedAt : g.CreatedAt)
                    .Select(g => store.ToGroupChat(g, me))
                    .ToList();
            }
        });

        app.MapPost("/api/groups", (HttpContext context, GroupCreateRequest body, Store store) =>
        {
            var me = Me(context);
            var name = (body.Name ?? "").Trim();
            if (GroupNameError(name) is { } nameError)
            {
                return nameError;
            }

            var memberIds = (body.MemberIds ?? []).Distinct().ToList();
            if (memberIds.Count > 31)
            {
                return GroupError(400, "A group can have at most 31 members besides you.");
            }

            lock (store.Gate)
            {
                if (memberIds.Any(id => !store.AreContacts(me, id)))
                {
                    return GroupError(400, "Group members must be your contacts.");
                }

                var group = new Group { Name = name, Description = body.Description?.Trim() };
                group.Members.Add(new GroupMember { AccountId = me, Role = "Owner" });
                group.Members.AddRange(memberIds.Select(id => new GroupMember { AccountId = id }));
                store.Groups.Add(group);
                return Results.Ok(store.ToGroupChat(group, me));
            }
        });

        app.MapGet("/api/groups/{id:guid}", (HttpContext context, Guid id, Store store) =>
        {
            var me = Me(context);
            lock (store.Gate)
            {
                var group = store.GroupFor(id, me);
                if (group is null)
                {
                    return GroupError(404, "That group was not found.");
                }

                var member = group.Member(me)!;
                var chat = store.ToGroupChat(group, me);
                return Results.Ok(new GroupChatDetailDto(chat,
                    group.Messages.Select(store.ToGroupMessage).ToList(),
                    group.Members.Select(store.ToGroupMember).ToList(),
                    chat.UnreadCount, member.LastReadMessageId?.ToString(), member.LastReadAt));
            }
        });

        app.MapPut("/api/groups/{id:guid}", (HttpContext context, Guid id, GroupUpdateRequest body, Store store) =>
        {
            var me = Me(context);
            lock (store.Gate)
            {
                var group = store.GroupFor(id, me);
                if (group is null)
                {
                    return GroupError(404, "That group was not found.");
                }

                if (group.Member(me)!.Role != "Owner")
                {
                    return GroupError(403, "Only the group owner can change the group.");
                }

                var name = (body.Name ?? "").Trim();
                if (GroupNameError(name) is { } nameError)
                {
                    return nameError;
                }

                group.Name = name;
                group.Description = body.Description?.Trim();
                return Results.Ok(store.ToGroupChat(group, me));
            }
        });

        app.MapDelete("/api/groups/{id:guid}", (HttpContext context, Guid id, Store store) =>
        {
            var me = Me(context);
            lock (store.Gate)
            {
                var group = store.GroupFor(id, me);
                if (group is null)
                {
                    return GroupError(404, "That group was not found.");
                }

                var member = group.Member(me)!;
                if (member.Role == "Owner")
                {
                    store.Groups.Remove(group);
                }
                else
                {
                    group.Members.Remove(member);
                }

                return Results.Ok();
            }
        });

        app.MapPost("/api/groups/{id:guid}/members",
            (HttpContext context, Guid id, GroupMemberRequest body, Store store) =>
            {
                var me = Me(context);
                lock (store.Gate)
                {
                    var group = store.GroupFor(id, me);
                    if (group is null)
                    {
                        return GroupError(404, "That group was not found.");
                    }

                    if (group.Member(me)!.Role != "Owner")
                    {
                        return GroupError(403, "Only the group owner can add members.");
                    }

                    var account = store.FindByHandle(body.Recipient);
                    if (account is null)
                    {
                        return GroupError(404, "No Synenor account matches that username or email.");
                    }

                    if (group.Member(account.Id) is not null)
                    {
                        return GroupError(400, "That person is already a member.");
                    }

                    var member = new GroupMember { AccountId = account.Id };
                    group.Members.Add(member);
                    return Results.Ok(store.ToGroupMember(member));
                }
            });

        app.MapPost("/api/groups/{id:guid}/messages",
            (HttpContext context, Guid id, GroupMessageRequest body, Store store) =>
            {
                var me = Me(context);
                if (string.IsNullOrWhiteSpace(body.Text))
                {
                    return GroupError(400, "Message cannot be empty.");
                }

                if (body.Text.Length > 4000)
                {
                    return GroupError(400, "Message cannot be longer than 4000 characters.");
                }

                lock (store.Gate)
                {
                    var group = store.GroupFor(id, me);
                    if (group is null)
                    {
                        return GroupError(404, "That group was not found.");
                    }

                    var message = new GroupMessage { SenderId = me, Text = body.Text };
                    group.Messages.Add(message);
                    return Results.Ok(store.ToGroupMessage(message));
                }
            });

        app.MapPost("/api/groups/{id:guid}/attachments",
                async (HttpContext context, Guid id, IFormFile? file, Store store) =>
                {
                    var me = Me(context);
                    if (file is null || file.Length == 0)
                    {
                        return GroupError(400, "Choose a file that is not empty.");
                    }

                    if (file.Length > MaxAttachmentBytes)
                    {
                        return GroupError(413, "Attachments cannot be larger than 10 MB.");
                    }

                    using var buffer = new MemoryStream();
                    await file.CopyToAsync(buffer);

                    lock (store.Gate)
                    {
                        var group = store.GroupFor(id, me);
                        if (group is null)
                        {
                            return GroupError(404, "That group was not found.");
                        }

                        var message = new GroupMessage
                        {
                            SenderId = me,
                            AttachmentFileName = Path.GetFileName(file.FileName),
                            AttachmentSize = file.Length,
                            ContentType = file.ContentType,
                            AttachmentBytes = buffer.ToArray()
                        };
                        group.Messages.Add(message);
                        return Results.Ok(store.ToGroupMessage(message));
                    }
                })
            .DisableAntiforgery()
            .WithMetadata(new RequestSizeLimitAttribute(MaxUploadRequestBytes))
            .WithFormOptions(multipartBodyLengthLimit: MaxUploadRequestBytes);

        app.MapGet("/api/groups/{id:guid}/messages/{messageId:guid}/attachment",
            (HttpContext context, Guid id, Guid messageId, Store store) =>
            {
                lock (store.Gate)
                {
                    var message = store.GroupFor(id, Me(context))?.Messages
                        .FirstOrDefault(m => m.Id == messageId && m.AttachmentBytes is not null);
                    return message is null
                        ? GroupError(404, "That attachment was not found.")
                        : Results.File(message.AttachmentBytes!, message.ContentType, message.AttachmentFileName);
                }
            });

        app.MapPost("/api/groups/messages/{messageId:guid}/read", (HttpContext context, Guid messageId, Store store) =>
        {
            var me = Me(context);
            lock (store.Gate)
            {
                var group = store.Groups.FirstOrDefault(g => g.Messages.Any(m => m.Id == messageId));
                var member = group?.Member(me);
                if (group is null || member is null)
                {
                    return GroupError(404, "That message was not found.");
                }

                var index = group.Messages.FindIndex(m => m.Id == messageId);
                var current = group.Messages.FindIndex(m => m.Id == member.LastReadMessageId);
                if (index > current)
                {
                    member.LastReadMessageId = messageId;
                    member.LastReadAt = DateTimeOffset.UtcNow;
                }

                return Results.Ok();
            }
        });
    }
}
