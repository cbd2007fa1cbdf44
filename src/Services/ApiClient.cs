/*
 * Wraps one HttpClient for the portal API and returns (result, error) tuples, so callers get
 * messages instead of exceptions from login, news and status requests. Configure sets the base
 * URL, and MainWindow re-applies it before each use. Status and news each try one endpoint first
 * and fall back to a second one on any failure or null result.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TelvaVel.Launcher.Models;

namespace TelvaVel.Launcher.Services;

public sealed class ApiClient : IDisposable
{
    /// <summary>
    /// A single shared client with a 30 second timeout; a timeout surfaces as an exception, which
    /// the methods below catch and turn into an error message.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private string _apiBase = "https://game-portal.example";
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public void Configure(string apiBase) =>
        _apiBase = (apiBase ?? "").TrimEnd('/');

    public async Task<(AuthResponse? Auth, string? Error)> LoginAsync(string username, string password, CancellationToken ct = default)
    {
        try
        {
            var url = _apiBase + "/api/auth/login";
            using var resp = await _http.PostAsJsonAsync(url, new { username, password }, JsonOpts, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            // A failure body is read as ApiError if possible; for example, a 401 with no usable
            // message yields "401 Unauthorized".
            if (!resp.IsSuccessStatusCode)
            {
                try
                {
                    var err = JsonSerializer.Deserialize<ApiError>(body, JsonOpts);
                    return (null, err?.Message ?? $"{(int)resp.StatusCode} {resp.ReasonPhrase}");
                }
                catch
                {
                    return (null, $"{(int)resp.StatusCode} {resp.ReasonPhrase}");
                }
            }

            // A body containing only null deserializes to a null auth with a null error.
            var auth = JsonSerializer.Deserialize<AuthResponse>(body, JsonOpts);
            return (auth, null);
        }
        catch (Exception ex)
        {
            return (null, ex.Message);
        }
    }

    public async Task<(List<NewsListItemDto>? News, string? Error)> GetNewsAsync(CancellationToken ct = default)
    {
        try
        {
            var url = _apiBase + "/api/public/news?take=15";
            try
            {
                // /api/news is tried first; any exception or null result falls through to
                // /api/public/news.
                var alt = await _http.GetFromJsonAsync<List<NewsListItemDto>>(_apiBase + "/api/news?take=15", JsonOpts, ct);
                if (alt is not null)
                    return (alt, null);
            }
            catch { /* fall back */ }

            var list = await _http.GetFromJsonAsync<List<NewsListItemDto>>(url, JsonOpts, ct);
            // A null list from the fallback becomes an empty list, so news is null only when an
            // exception occurred.
            return (list ?? new List<NewsListItemDto>(), null);
        }
        catch (Exception ex)
        {
            return (null, ex.Message);
        }
    }

    public async Task<(ServerStatusDto? Status, string? Error)> GetStatusAsync(CancellationToken ct = default)
    {
        try
        {
            try
            {
                var alt = await _http.GetFromJsonAsync<ServerStatusDto>(_apiBase + "/api/status", JsonOpts, ct);
                if (alt is not null)
                    return (alt, null);
            }
            catch { /* fall back */ }

            var url = _apiBase + "/api/public/status";
            // A body containing only null gives (null, null), and the caller then shows "Status
            // unavailable" with no reason.
            var status = await _http.GetFromJsonAsync<ServerStatusDto>(url, JsonOpts, ct);
            return (status, null);
        }
        catch (Exception ex)
        {
            return (null, ex.Message);
        }
    }

    public void Dispose() => _http.Dispose();
}
