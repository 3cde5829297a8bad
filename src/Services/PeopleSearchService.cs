/*
 * Wraps the people search and profile endpoints, building the request path and reading the JSON
 * replies through ApiService. Error statuses surface as HttpRequestException from
 * EnsureSuccessStatusCode, so callers handle failures.
 */
using System;
using System.Collections.Generic;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Synenor.Desktop.Services;

public sealed class PeopleSearchService
{
    /// <summary>
    /// The number of people the server returns on a full page.
    /// </summary>
    public const int PageSize = 20;

    private readonly ApiService _apiService;

    public PeopleSearchService(ApiService apiService)
    {
        _apiService = apiService;
    }

    /// <summary>
    /// Blank filters are left out, and the page number is always sent as given without checks. For
    /// query " new york ", no other filters and page 2, the endpoint is
    /// "api/people/search?query=new%20york&amp;page=2". An empty body yields an empty response with
    /// no results instead of null.
    /// </summary>
    public async Task<PeopleSearchResponse> SearchAsync(
        string? query,
        string? country,
        string? language,
        string? interest,
        int page = 1,
        CancellationToken cancellationToken = default)
    {
        var parameters = new List<string>();
        AddParameter(parameters, "query", query);
        AddParameter(parameters, "country", country);
        AddParameter(parameters, "language", language);
        AddParameter(parameters, "interest", interest);
        parameters.Add($"page={page}");

        var endpoint = "api/people/search?" + string.Join("&", parameters);
        using var response = await _apiService.GetAsync(endpoint, true, cancellationToken);
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadFromJsonAsync<PeopleSearchResponse>(cancellationToken) ?? new PeopleSearchResponse();
    }

    /// <summary>
    /// Reads one person's profile by username. Non-success statuses throw, as in SearchAsync.
    /// </summary>
    public async Task<PeopleSearchResult> GetPersonAsync(string username, CancellationToken cancellationToken = default)
    {
        // The username is escaped as a single path segment, so a slash inside it cannot change the
        // route.
        using var response = await _apiService.GetAsync($"api/people/{Uri.EscapeDataString(username)}", true, cancellationToken);
        response.EnsureSuccessStatusCode();
        // Unlike SearchAsync, an empty body is treated as an error here.
        return await response.Content.ReadFromJsonAsync<PeopleSearchResult>(cancellationToken)
               ?? throw new InvalidOperationException("Synenor received an empty profile.");
    }

    private static void AddParameter(List<string> parameters, string name, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        parameters.Add($"{name}={Uri.EscapeDataString(value.Trim())}");
    }
}

/// <summary>
/// PageSize and TotalCount are filled from the server reply, not from the PageSize constant.
/// </summary>
public sealed class PeopleSearchResponse
{
    public List<PeopleSearchResult> Results { get; set; } = new();
    public int Page { get; set; }
    public int PageSize { get; set; }
    public int TotalCount { get; set; }
}

public sealed class PeopleSearchResult
{
    public Guid Id { get; set; }
    public string Username { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? AvatarUrl { get; set; }
    public string? MoodMessage { get; set; }
    public bool IsContact { get; set; }
    public string? About { get; set; }
    public string? CountryCode { get; set; }
    public string? Languages { get; set; }
    public string? Interests { get; set; }

    /// <summary>
    /// The contact marker is appended only when IsContact is true.
    /// </summary>
    public override string ToString()
    {
        return $"{DisplayName} ({Username})" + (IsContact ? " — Already a contact" : "");
    }
}
