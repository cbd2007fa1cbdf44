/*
 * Checks ApiClient's status, news and login calls against a TestServer whose handler picks each
 * reply by request URL, method or body. The status and news tests pin down the order of routes
 * tried: /api/status then /api/public/status after a 404, and /api/news?take=15 then
 * /api/public/news?take=15 after a 500. The login tests check the parsed AuthResponse on success.
 * On failure they check that the error is the server's message, or the status line when the body
 * is not that JSON.
 */
using TelvaVel.Launcher.Services;

namespace TelvaVel.Launcher.Tests;

public sealed class ApiClientTests
{
    /// <summary>
    /// Each test gets a new ApiClient pointed at its own server, so the request logs of different
    /// tests never mix.
    /// </summary>
    private static ApiClient ClientFor(TestServer server)
    {
        var api = new ApiClient();
        api.Configure(server.BaseUrl + "/");
        return api;
    }

    [Fact]
    public async Task Status_FallsBackToPublicRouteWhenStatusIsNotFound()
    {
        using var server = new TestServer((req, _) => req.RawUrl == "/api/public/status"
            ? (200, """{"isOnline":true,"realmName":"Vel","playerCount":3,"message":"Welcome"}""")
            : (404, ""));
        using var api = ClientFor(server);

        var (status, err) = await api.GetStatusAsync();

        Assert.Null(err);
        Assert.Equal(("Vel", true, 3, "Welcome"), (status!.RealmName, status.IsOnline, status.PlayerCount, status.Message));
        // The request log shows the order: /api/status is tried first, and only its 404 leads to
        // the public route.
        Assert.Equal(new[] { "/api/status", "/api/public/status" }, server.Requests);
    }

    [Fact]
    public async Task Status_UnreachableBaseGivesAnErrorString()
    {
        using var api = new ApiClient();
        // FreePort hands back a port that was free and is now closed, so the connection is
        // refused; GetStatusAsync returns an error string and a null status rather than throwing.
        api.Configure($"http://127.0.0.1:{TestServer.FreePort()}");

        var (status, err) = await api.GetStatusAsync();

        Assert.Null(status);
        Assert.False(string.IsNullOrWhiteSpace(err));
    }

    [Fact]
    public async Task News_ComesFromNewsRouteWithTake15()
    {
        // Only the exact query take=15 gets a reply, so any other take value would end in the 404.
        using var server = new TestServer((req, _) => req.RawUrl == "/api/news?take=15"
            ? (200, """[{"title":"Patch day"},{"title":"Realm event"}]""")
            : (404, ""));
        using var api = ClientFor(server);

        var (news, err) = await api.GetNewsAsync();

        Assert.Null(err);
        Assert.Equal(new[] { "Patch day", "Realm event" }, news!.Select(n => n.Title));
    }

    [Fact]
    public async Task News_FallsBackToPublicRouteWhenNewsRouteFails()
    {
        // Every route but the public one answers 500, so a null err shows that the 500 led to the
        // fallback and not to an error.
        using var server = new TestServer((req, _) => req.RawUrl == "/api/public/news?take=15"
            ? (200, """[{"title":"Public news"}]""")
            : (500, "oops"));
        using var api = ClientFor(server);

        var (news, err) = await api.GetNewsAsync();

        Assert.Null(err);
        Assert.Equal("Public news", Assert.Single(news!).Title);
    }

    [Fact]
    public async Task Login_SuccessGivesTheAuthResponse()
    {
        // The body is matched as exact text, so this also checks that the JSON uses lowercase
        // username and password in that order.
        using var server = new TestServer((req, body) =>
            req.HttpMethod == "POST" && req.RawUrl == "/api/auth/login" && body == """{"username":"ann","password":"pw"}"""
                ? (200, """{"accessToken":"tok-1","username":"ann","accountId":7}""")
                : (400, """{"message":"bad request"}"""));
        using var api = ClientFor(server);

        var (auth, err) = await api.LoginAsync("ann", "pw");

        Assert.Null(err);
        Assert.Equal(("tok-1", "ann", 7L), (auth!.AccessToken, auth.Username, auth.AccountId));
    }

    /// <summary>
    /// A JSON body with a message gives that text as the error; a non-JSON body gives the status
    /// code and reason phrase, e.g. 500 Internal Server Error.
    /// </summary>
    [Theory]
    [InlineData(401, """{"message":"Invalid username or password."}""", "Invalid username or password.")]
    [InlineData(500, "<html>boom</html>", "500 Internal Server Error")]
    public async Task Login_ErrorGivesServerMessageOrStatus(int code, string body, string expected)
    {
        using var server = new TestServer((_, _) => (code, body));
        using var api = ClientFor(server);

        var (auth, err) = await api.LoginAsync("ann", "wrong");

        Assert.Null(auth);
        Assert.Equal(expected, err);
    }
}
