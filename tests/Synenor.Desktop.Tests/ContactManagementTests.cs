/*
 * Exercises the contact, people-search and account endpoints of the StubHost through the Contacts,
 * People and Api clients. Most clients sign in with connect: false because only HTTP calls are
 * made; one test connects ann so her Presence can report contact changes. The seeded accounts
 * start with ann and ben as contacts and cai and dee as strangers. Refusals come back as results
 * carrying Succeeded and ErrorMessage, while People.GetPersonAsync and raw Api calls surface
 * failure as an exception or a status code.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Synenor.Desktop.Services;

namespace Synenor.Desktop.Tests;

public sealed class ContactManagementTests
{
    [Fact]
    public async Task AddContactSendsARequestAndTellsAnUnknownPerson()
    {
        await using var host = await StubHost.StartAsync();
        var ann = await host.SignInAsync("ann", connect: false);
        var cai = await host.SignInAsync("cai", connect: false);

        Assert.True((await ann.Contacts.SendRequestAsync("cai")).Succeeded);
        var unknown = await ann.Contacts.SendRequestAsync("nobody-here");

        Assert.Equal("No Synenor account matches that username or email.", unknown.ErrorMessage);
        var request = Assert.Single(await cai.Contacts.GetIncomingRequestsAsync());
        // ToString renders a request as the display name followed by the username in brackets.
        Assert.Equal(("ann", "Ann Lee (ann)"), (request.Username, request.ToString()));
        // A second request to the same person while the first is pending is refused.
        Assert.Equal("A contact request is already pending.", (await ann.Contacts.SendRequestAsync("cai")).ErrorMessage);
    }

    [Fact]
    public async Task ContactRequestsAreAcceptedOrDeclined()
    {
        await using var host = await StubHost.StartAsync();
        var ann = await host.SignInAsync("ann");
        var cai = await host.SignInAsync("cai", connect: false);
        var dee = await host.SignInAsync("dee", connect: false);
        var contactsChanged = 0;
        // Interlocked because ContactsChanged arrives from the hub connection, off the test's
        // thread.
        ann.Presence.ContactsChanged += (_, _) => Interlocked.Increment(ref contactsChanged);

        // Requests can name ann by email address or by an @-prefixed username; both resolve to
        // her.
        await cai.Contacts.SendRequestAsync("ann@synenor.test");
        await dee.Contacts.SendRequestAsync("@ann");
        var requests = await ann.Contacts.GetIncomingRequestsAsync();
        var fromCai = requests.Single(request => request.UserProfileId == cai.Id);
        var fromDee = requests.Single(request => request.UserProfileId == dee.Id);

        Assert.True((await ann.Contacts.AcceptRequestAsync(fromCai.RequestId)).Succeeded);
        Assert.True((await ann.Contacts.DeclineRequestAsync(fromDee.RequestId)).Succeeded);

        Assert.Empty(await ann.Contacts.GetIncomingRequestsAsync());
        // ben was already a contact; accepting adds cai, and the link shows up on both sides.
        Assert.Equal(["Ben Ode", "Cai Moss"], (await ann.Contacts.GetContactsAsync()).Select(contact => contact.Name));
        Assert.Equal(["Ann Lee"], (await cai.Contacts.GetContactsAsync()).Select(contact => contact.Name));
        Assert.Empty(await dee.Contacts.GetContactsAsync());
        // Accepting reaches ann's presence connection as a ContactsChanged event; the wait ends
        // once one has been counted.
        await Wait.UntilAsync(() => contactsChanged == 1);
        // Once declined, a request can no longer be accepted.
        Assert.False((await ann.Contacts.AcceptRequestAsync(fromDee.RequestId)).Succeeded);
    }

    [Fact]
    public async Task BlockingRemovesTheContactUntilUnblocked()
    {
        await using var host = await StubHost.StartAsync();
        var ann = await host.SignInAsync("ann", connect: false);
        var ben = await host.SignInAsync("ben", connect: false);

        // Blocking an existing contact removes the contact for both people and lists ben under
        // ann's blocked users.
        Assert.True((await ann.Contacts.BlockUserAsync(ben.Id)).Succeeded);

        Assert.Empty(await ann.Contacts.GetContactsAsync());
        Assert.Empty(await ben.Contacts.GetContactsAsync());
        var blocked = Assert.Single(await ann.Contacts.GetBlockedUsersAsync());
        Assert.Equal("Ben Ode (ben)", blocked.ToString());
        // The blocked person cannot send the blocker a request.
        Assert.Equal("You cannot send a contact request to this person.", (await ben.Contacts.SendRequestAsync("ann")).ErrorMessage);

        Assert.True((await ann.Contacts.UnblockUserAsync(ben.Id)).Succeeded);
        Assert.Empty(await ann.Contacts.GetBlockedUsersAsync());
        Assert.True((await ben.Contacts.SendRequestAsync("ann")).Succeeded);
        // Unblocking someone who is not blocked is refused with its own message.
        Assert.Equal("That person is not blocked.", (await ann.Contacts.UnblockUserAsync(ben.Id)).ErrorMessage);
    }

    [Fact]
    public async Task RemovingAContactRemovesItForBoth()
    {
        await using var host = await StubHost.StartAsync();
        var ann = await host.SignInAsync("ann", connect: false);
        var ben = await host.SignInAsync("ben", connect: false);

        Assert.True((await ann.Contacts.RemoveContactAsync(ben.Id)).Succeeded);

        Assert.Empty(await ann.Contacts.GetContactsAsync());
        Assert.Empty(await ben.Contacts.GetContactsAsync());
        // Removing again fails with a specific message, but once the tokens are unusable the same
        // call gets only the generic failure message.
        Assert.Equal("That person is not in your contacts.", (await ann.Contacts.RemoveContactAsync(ben.Id)).ErrorMessage);
        ann.Session.SetTokens("expired", "expired", 60);
        Assert.Equal("Synenor could not complete that action.", (await ann.Contacts.RemoveContactAsync(ben.Id)).ErrorMessage);
    }

    [Fact]
    public async Task FindPeopleSearchesPagesAndSendsARequest()
    {
        await using var host = await StubHost.StartAsync();
        var ann = await host.SignInAsync("ann", connect: false);
        var dee = await host.SignInAsync("dee", connect: false);

        // The padded query is matched like the trimmed one; two people match in total and page 1
        // holds both, so page 2 comes back empty.
        var first = await ann.People.SearchAsync(" e ", null, null, null);
        var second = await ann.People.SearchAsync("e", null, null, null, page: 2);

        Assert.Equal(["Ben Ode", "Dee Park"], first.Results.Select(person => person.DisplayName));
        Assert.Equal((1, 2), (first.Page, first.TotalCount));
        // IsContact marks people already in the searcher's contacts.
        Assert.True(first.Results.Single(person => person.Username == "ben").IsContact);
        Assert.Equal((2, 0), (second.Page, second.Results.Count));

        var person = await ann.People.GetPersonAsync("dee");
        Assert.Equal(("Dee Park", false), (person.DisplayName, person.IsContact));
        Assert.True((await ann.Contacts.SendRequestAsync(person.Username)).Succeeded);
        Assert.Single(await dee.Contacts.GetIncomingRequestsAsync());
        // Unlike the contact calls, an unknown username makes GetPersonAsync throw.
        await Assert.ThrowsAsync<HttpRequestException>(() => ann.People.GetPersonAsync("nobody-here"));
    }

    [Fact]
    public async Task ProfileIsReadAndSavedAndABlankNameIsRefused()
    {
        await using var host = await StubHost.StartAsync();
        var ann = await host.SignInAsync("ann", connect: false);

        // The response is disposed in its own block once success is checked; the profile is then
        // read back from the me endpoint.
        using (var saved = await ann.Api.PutAsync("api/account/profile", new { displayName = "Ann Lee-Moss", about = "Hello" }, true))
        {
            saved.EnsureSuccessStatusCode();
        }

        using var me = await ann.Api.GetAsync("api/account/me", true);
        var profile = await me.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(("Ann Lee-Moss", "Hello"), (profile.GetProperty("displayName").GetString(), profile.GetProperty("about").GetString()));
        // A name of only whitespace counts as blank and is rejected with status 400 and an error
        // field in the JSON body.
        using var blank = await ann.Api.PutAsync("api/account/profile", new { displayName = " ", about = "" }, true);
        Assert.Equal(HttpStatusCode.BadRequest, blank.StatusCode);
        Assert.Equal("Display name cannot be empty.", (await blank.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
    }

    [Fact]
    public async Task PrivacySettingsAreSavedAndFindPeopleHonoursThem()
    {
        await using var host = await StubHost.StartAsync();
        var ann = await host.SignInAsync("ann", connect: false);
        var cai = await host.SignInAsync("cai", connect: false);
        // An anonymous object, so the later with expression copies it with just the country code
        // changed.
        var settings = new
        {
            countryCode = "gb", languages = "en, fr", interests = "music", isDiscoverableByUsername = false,
            isDiscoverableByProfile = true, aboutVisibility = "Private", countryVisibility = "Everyone",
            languagesVisibility = "Contacts", interestsVisibility = "Everyone", profilePhotoVisibility = "Everyone"
        };

        using (var saved = await cai.Api.PutAsync("api/account/me/profile-privacy", settings, true))
        {
            saved.EnsureSuccessStatusCode();
        }

        using var me = await cai.Api.GetAsync("api/account/me", true);
        var profile = await me.Content.ReadFromJsonAsync<JsonElement>();
        // The country code is stored upper-cased even though it was sent lower-case.
        Assert.Equal("GB", profile.GetProperty("countryCode").GetString());
        Assert.False(profile.GetProperty("isDiscoverableByUsername").GetBoolean());
        // Turning off username discoverability hides cai from a name search, while profile
        // discoverability keeps the country and language search below working.
        Assert.Empty((await ann.People.SearchAsync("cai", null, null, null)).Results);
        var found = Assert.Single((await ann.People.SearchAsync(null, "GB", "fr", null)).Results);
        // Languages come back null because they are visible to contacts only and ann is not cai's
        // contact, while interests set to Everyone are shown.
        Assert.Equal(("cai", "GB", null, "music"), (found.Username, found.CountryCode, found.Languages, found.Interests));

        // A code containing a digit is rejected with status 400.
        using var invalid = await cai.Api.PutAsync("api/account/me/profile-privacy", settings with { countryCode = "G1" }, true);
        Assert.Equal(HttpStatusCode.BadRequest, invalid.StatusCode);
    }
}
