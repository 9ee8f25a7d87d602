/*
 * Runs the BFF in memory through WebApplicationFactory, next to the AuthServer on a real loopback
 * port, and drives browser flows by hand. A sign-in follows the login redirect, posts the
 * AuthServer's form as alice and relays its form_post answer to /signin-oidc. Because the BFF
 * client keeps no cookies, each Set-Cookie is replayed as a Cookie header. Auth cookies are opened
 * with the app's own ticket format to read the user and tokens. All tests in the class share one
 * fixture, so a test that changes configuration restores it in finally.
 */
extern alias authserver;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Xunit;

namespace Oblalix.Shared.Hosting.BFF.Tests;

// The example's host, with its AuthServer and proxy destination pointed at the AuthServer stand-in.
public sealed class BffFixture : IDisposable
{
    public BffFixture()
    {
        // Port 0 lets the OS pick a free port. The AuthServer must run on Kestrel because the BFF
        // reaches it over HTTP for discovery, tokens and proxying, and an in-memory test server
        // has no network address.
        AuthServer.UseKestrel(options => options.Listen(IPAddress.Loopback, 0));
        AuthServer.StartServer();
        // The address is read only after StartServer, because port 0 resolves when the server
        // binds. Single throws if Kestrel reports more than one address.
        AuthServerUrl = AuthServer.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.Single();
        // Both settings point the BFF at the AuthServer. The proxy destination ends in /api/ so
        // that forwarded requests reach its echo endpoint.
        App = new WebApplicationFactory<Program>().WithWebHostBuilder(builder => builder
            .UseSetting("AuthServer:Authority", AuthServerUrl)
            .UseSetting("ReverseProxy:Clusters:api:Destinations:authserver:Address", AuthServerUrl + "/api/"));
    }

    /// <summary>
    /// The authserver alias tells this Program apart from the BFF's own top-level Program.
    /// </summary>
    public WebApplicationFactory<authserver::Program> AuthServer { get; } = new();

    public string AuthServerUrl { get; }

    public WebApplicationFactory<Program> App { get; }

    public void Dispose()
    {
        App.Dispose();
        AuthServer.Dispose();
    }
}

public class BffJobTests : IClassFixture<BffFixture>
{
    /// <summary>
    /// This is the id the proxy is expected to send as the one __tenant header when a request names
    /// tenant acme.
    /// </summary>
    private const string AcmeId = "3a1f6c2e-8d4b-4f0a-9c1e-5b7d2a9e4f10";
    private readonly BffFixture _fixture;
    private readonly HttpClient _client;
    /// <summary>
    /// This client talks to the AuthServer over the network and never follows redirects, so their
    /// Location headers can be asserted or relayed to the BFF.
    /// </summary>
    private readonly HttpClient _authServer = new(new HttpClientHandler { AllowAutoRedirect = false });

    public BffJobTests(BffFixture fixture)
    {
        _fixture = fixture;
        // Redirects and cookies stay manual so each Location can be checked and cookies chosen per
        // request. The https base makes requests look secure to the app.
        _client = fixture.App.CreateClient(new WebApplicationFactoryClientOptions
        {
            AllowAutoRedirect = false, HandleCookies = false, BaseAddress = new Uri("https://localhost")
        });
    }

    [Fact]
    public async Task SignIn_carries_the_tenant_and_ends_at_the_local_return_url()
    {
        var (callback, cookie, authorize) = await SignInAsync("returnUrl=/orders&__tenant=acme");

        // The __tenant given at login reaches the authorize request as _tenant, and a local
        // returnUrl survives the round trip.
        Assert.Equal("acme", QueryHelpers.ParseQuery(authorize.Query)["_tenant"]);
        Assert.Equal("/orders", callback.Headers.Location!.OriginalString);
        Assert.Equal("alice", Ticket(cookie).Principal.Identity!.Name);
        // A returnUrl on another host is not followed, and the callback lands on / instead.
        Assert.Equal("/", (await SignInAsync("returnUrl=https://elsewhere.test/")).Callback.Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task Proxy_forwards_the_access_token_and_one_tenant_id()
    {
        var (_, cookie, _) = await SignInAsync("__tenant=acme");

        // The request carries its own __tenant header with the name acme. The echo must show
        // exactly one value, the id, which shows the proxy replaces the header rather than adding
        // a second one.
        var (_, api) = await ApiAsync(cookie, ("__tenant", "acme"));
        Assert.Equal("Bearer " + Ticket(cookie).Properties.GetTokenValue("access_token"), api.GetProperty("authorization").GetString());
        Assert.Equal("alice", api.GetProperty("user").GetString());
        Assert.Equal([AcmeId], api.GetProperty("tenantHeaders").EnumerateArray().Select(v => v.GetString()));
        // Without a cookie the proxy forwards no Authorization header, so the echo reports null.
        Assert.Equal(JsonValueKind.Null, (await ApiAsync(null)).Api.GetProperty("authorization").ValueKind);
    }

    [Fact]
    public async Task SignOut_clears_the_cookie_and_ends_the_session_at_the_AuthServer()
    {
        var (_, cookie, _) = await SignInAsync("");

        var logout = await SendAsync(HttpMethod.Get, "/Account/Logout", cookie);
        Assert.StartsWith(_fixture.AuthServerUrl + "/connect/endsession?", logout.Headers.Location!.ToString());
        Assert.Contains("id_token_hint=", logout.Headers.Location.Query);
        // An empty value in Set-Cookie deletes the auth cookie.
        Assert.Contains(logout.Headers.GetValues("Set-Cookie"), c => c.StartsWith(".Bff.AuthCookies=;"));
        // End-session redirects to the BFF's post-logout address, and that address in turn sends
        // the browser to /.
        var back = await _authServer.GetAsync(logout.Headers.Location);
        Assert.Equal("/", (await _client.GetAsync(back.Headers.Location)).Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task Refresh_happens_once_within_the_threshold_and_a_refused_one_signs_out()
    {
        var configuration = _fixture.App.Services.GetRequiredService<IConfiguration>();
        var authServerConfiguration = _fixture.AuthServer.Services.GetRequiredService<IConfiguration>();
        var (_, cookie, _) = await SignInAsync("");
        var token = "Bearer " + Ticket(cookie).Properties.GetTokenValue("access_token");

        // At the default threshold, a token that lasts 3600 seconds (the AuthServer's default) is
        // far from expiry. It passes unchanged and no cookie is rewritten.
        var (unchanged, api) = await ApiAsync(cookie);
        Assert.Equal(token, api.GetProperty("authorization").GetString());
        Assert.False(unchanged.Headers.Contains("Set-Cookie"));

        // Take a 3600-second token: it has 60 minutes left, which is under 120, so every request
        // is due for a refresh. The write takes effect in the running app through its
        // configuration.
        configuration["AuthServer:TokenRefreshThresholdMinutes"] = "120";
        try
        {
            var (renewed, first) = await ApiAsync(cookie);
            await ApiAsync((await SignInAsync("")).Cookie); // another session refreshes in between
            // This call replays the original cookie, whose refresh token the first refresh spent
            // by rotation. Getting the same token back shows the BFF reused that refresh instead
            // of refreshing again. The other session's sign-in in between shows that the reuse is
            // kept per session.
            var (_, second) = await ApiAsync(cookie);
            Assert.NotEqual(token, first.GetProperty("authorization").GetString());
            Assert.Equal(first.GetProperty("authorization").GetString(), second.GetProperty("authorization").GetString());
            // The refreshing response writes a new auth cookie.
            Assert.Contains(renewed.Headers.GetValues("Set-Cookie"), c => c.StartsWith(".Bff.AuthCookies="));

            // Ending this session at the AuthServer with its id token drops its refresh tokens, so
            // the BFF's next refresh is refused. The BFF then clears the cookie and forwards the
            // request without a token.
            var (_, revoked, _) = await SignInAsync("");
            await _authServer.GetAsync(_fixture.AuthServerUrl + "/connect/endsession?id_token_hint=" +
                                       Ticket(revoked).Properties.GetTokenValue("id_token"));
            var (signedOut, anonymous) = await ApiAsync(revoked);
            Assert.Equal(JsonValueKind.Null, anonymous.GetProperty("authorization").ValueKind);
            Assert.Contains(signedOut.Headers.GetValues("Set-Cookie"), c => c.StartsWith(".Bff.AuthCookies=;"));

            // An AuthServer that keeps refresh tokens answers without a new one; the old one stays and renews again.
            authServerConfiguration["RotateRefreshTokens"] = "false";
            // The AuthServer reads RotateRefreshTokens on each token request, so the change
            // applies at once. The first call refreshes without getting a new refresh token. The
            // second call, from the cookie that refresh wrote, can only renew again if the old
            // refresh token was kept.
            var (keptRenewed, kept) = await ApiAsync((await SignInAsync("")).Cookie);
            var (_, renewedAgain) = await ApiAsync(CookiesOf(keptRenewed));
            Assert.NotEqual(kept.GetProperty("authorization").GetString(), renewedAgain.GetProperty("authorization").GetString());
        }
        finally
        {
            // Both settings are restored in any case, because every test in the class shares the
            // fixture and its configuration.
            authServerConfiguration["RotateRefreshTokens"] = "true";
            configuration["AuthServer:TokenRefreshThresholdMinutes"] = "5";
        }
    }

    [Fact]
    public async Task Failed_callback_retries_sign_in_once_then_shows_the_expired_page()
    {
        // Neither value belongs to any sign-in, so the callback fails.
        var form = new Dictionary<string, string> { ["state"] = "bad", ["code"] = "bad" };

        var first = await SendAsync(HttpMethod.Post, "/signin-oidc", null, new FormUrlEncodedContent(form));
        // The first failure restarts sign-in with returnUrl=/ and sets the retry cookie to 1.
        Assert.Equal("/Account/Login?returnUrl=%2F", first.Headers.Location!.OriginalString);
        var retry = CookiesOf(first);
        Assert.StartsWith(".Oblalix.OidcLoginRetry=1", retry);

        // With the retry cookie replayed, a second failure stops retrying. It answers 200 with the
        // expired-session page and deletes the cookie.
        var second = await SendAsync(HttpMethod.Post, "/signin-oidc", retry, new FormUrlEncodedContent(form));
        Assert.Equal(HttpStatusCode.OK, second.StatusCode);
        Assert.Contains("登录会话已失效", await second.Content.ReadAsStringAsync());
        Assert.Contains(second.Headers.GetValues("Set-Cookie"), c => c.StartsWith(".Oblalix.OidcLoginRetry=;"));
    }

    [Fact]
    public async Task Forwarded_headers_set_the_callback_address()
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/Account/Login");
        request.Headers.Add("X-Forwarded-Proto", "https");
        request.Headers.Add("X-Forwarded-Host", "acme.example.test");

        // This client uses the default http base, so https in redirect_uri can only come from
        // X-Forwarded-Proto, and the host only from X-Forwarded-Host.
        var response = await _fixture.App.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false }).SendAsync(request);

        Assert.Equal("https://acme.example.test/signin-oidc", QueryHelpers.ParseQuery(response.Headers.Location!.Query)["redirect_uri"]);
    }

    // Login, the AuthServer's sign-in form posted as alice, then its form_post to /signin-oidc.
    private async Task<(HttpResponseMessage Callback, string Cookie, Uri Authorize)> SignInAsync(string query)
    {
        // The login redirect's query holds the whole authorize request. Its fields are posted back
        // to the AuthServer with the user name added.
        var login = await _client.GetAsync("/Account/Login?" + query);
        var authorize = login.Headers.Location!;
        var fields = QueryHelpers.ParseQuery(authorize.Query).ToDictionary(p => p.Key, p => p.Value.ToString());
        fields["username"] = "alice";
        // GetLeftPart drops the query, because the fields travel in the form body.
        var page = await (await _authServer.PostAsync(authorize.GetLeftPart(UriPartial.Path), new FormUrlEncodedContent(fields))).Content.ReadAsStringAsync();
        // The answer is the self-submitting form_post page. The pattern collects its hidden
        // inputs, code and state, and undoes the HTML encoding the AuthServer applied.
        var posted = Regex.Matches(page, "name=\"(\\w+)\" value=\"([^\"]*)\"").ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));

        // The login response's cookies, such as the correlation and nonce cookies, go with the
        // callback. The callback's own cookies are the signed-in session.
        var callback = await SendAsync(HttpMethod.Post, "/signin-oidc", CookiesOf(login), new FormUrlEncodedContent(posted));
        return (callback, CookiesOf(callback), authorize);
    }

    private async Task<(HttpResponseMessage Response, JsonElement Api)> ApiAsync(string? cookie, params (string Name, string Value)[] headers)
    {
        // The request goes through the BFF's proxy to the AuthServer's echo, whose JSON is
        // returned parsed alongside the raw response.
        var request = new HttpRequestMessage(HttpMethod.Get, "/orders");
        foreach (var (name, value) in headers)
        {
            request.Headers.Add(name, value);
        }

        var response = await SendAsync(request, cookie);
        return (response, JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement);
    }

    private Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string? cookie, HttpContent? content = null)
    {
        return SendAsync(new HttpRequestMessage(method, path) { Content = content }, cookie);
    }

    private Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, string? cookie)
    {
        if (cookie != null)
        {
            request.Headers.Add("Cookie", cookie);
        }

        return _client.SendAsync(request);
    }

    private static string CookiesOf(HttpResponseMessage response)
    {
        // Keeps the name=value part of each Set-Cookie and drops deletions such as
        // ".Bff.AuthCookies=; path=/", which end in '=' once cut. The rest are joined as one
        // Cookie header. GetValues throws when the response sets no cookie.
        return string.Join("; ", response.Headers.GetValues("Set-Cookie").Select(c => c.Split(';')[0]).Where(c => !c.EndsWith('=')));
    }

    // The signed-in ticket, read from the auth cookie with the app's own cookie options.
    private AuthenticationTicket Ticket(string cookie)
    {
        // The options are those of the Cookies scheme. Reading through its CookieManager
        // reassembles the auth cookie if it was split into chunks, and Unprotect gives null for a
        // cookie it cannot open.
        var options = _fixture.App.Services.GetRequiredService<IOptionsMonitor<CookieAuthenticationOptions>>().Get("Cookies");
        var context = new DefaultHttpContext();
        context.Request.Headers.Cookie = cookie;
        return options.TicketDataFormat.Unprotect(options.CookieManager.GetRequestCookie(context, options.Cookie.Name!))!;
    }
}
