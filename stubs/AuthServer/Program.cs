// Stand-in for the AuthServer (an ABP OpenID Connect server) that the BFF signs users in with, and for
// the downstream API behind the BFF's proxy. Authorization code flow with PKCE and form_post, refresh
// tokens (rotated unless RotateRefreshTokens is false), userinfo and end-session; all state in memory,
// a fresh RSA signing key at each start.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.WebUtilities;

var app = WebApplication.CreateBuilder(args).Build();
var clientId = app.Configuration["Client:ClientId"];
var clientSecret = app.Configuration["Client:ClientSecret"];
var lifetime = app.Configuration.GetValue("AccessTokenLifetimeSeconds", 3600);
var users = app.Configuration.GetSection("Users").GetChildren().ToDictionary(u => u["UserName"]!, StringComparer.OrdinalIgnoreCase);
var rsa = RSA.Create(2048);
var keyId = Guid.NewGuid().ToString("N");
var json = new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
var codes = new ConcurrentDictionary<string, Code>();
var accessTokens = new ConcurrentDictionary<string, (Grant Grant, DateTimeOffset ExpiresAt)>();
var refreshTokens = new ConcurrentDictionary<string, Grant>();

string Issuer(HttpRequest request) => $"{request.Scheme}://{request.Host}";
string Handle() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
string Sign(string data) => Base64Url.EncodeToString(rsa.SignData(Encoding.ASCII.GetBytes(data), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
string Jwt(object payload)
{
    var data = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { alg = "RS256", typ = "JWT", kid = keyId })) +
               "." + Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(payload, json));
    return data + "." + Sign(data);
}

Grant? LiveGrant(HttpRequest request)
{
    var authorization = request.Headers.Authorization.ToString();
    return authorization.StartsWith("Bearer ") && accessTokens.TryGetValue(authorization[7..], out var token) &&
           token.ExpiresAt > DateTimeOffset.UtcNow ? token.Grant : null;
}

// An HTML form posting the fields to action; without a visible part it submits itself (form_post).
IResult Form(string action, IEnumerable<KeyValuePair<string, string>> fields, string visible = "") => Results.Content(
    "<!doctype html><html><body" + (visible == "" ? " onload=\"document.forms[0].submit()\"" : "") +
    $"><form method=\"post\" action=\"{WebUtility.HtmlEncode(action)}\">" +
    string.Concat(fields.Select(f => $"<input type=\"hidden\" name=\"{WebUtility.HtmlEncode(f.Key)}\" value=\"{WebUtility.HtmlEncode(f.Value)}\"/>")) +
    visible + "</form></body></html>", "text/html");

IResult LoginForm(IEnumerable<KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues>> parameters, string message) => Form(
    "/connect/authorize",
    parameters.Where(p => p.Key != "username").Select(p => KeyValuePair.Create(p.Key, p.Value.ToString())),
    $"<p>{message}</p><label>User name <input name=\"username\" autofocus/></label> <button>Sign in</button>");

IResult Tokens(HttpRequest request, Grant grant, string? nonce, bool newRefreshToken = true)
{
    var now = DateTimeOffset.UtcNow;
    var accessToken = Handle();
    accessTokens[accessToken] = (grant, now.AddSeconds(lifetime));
    string? refreshToken = null;
    if (newRefreshToken && grant.Scope.Split(' ').Contains("offline_access"))
    {
        refreshToken = Handle();
        refreshTokens[refreshToken] = grant;
    }

    var idToken = Jwt(new
    {
        iss = Issuer(request), aud = clientId, sub = grant.User, nonce, sid = grant.SessionId,
        iat = now.ToUnixTimeSeconds(), exp = now.AddSeconds(lifetime).ToUnixTimeSeconds()
    });
    return Results.Json(new
    {
        access_token = accessToken, token_type = "Bearer", expires_in = lifetime, id_token = idToken, refresh_token = refreshToken
    }, json);
}

IResult Refused(string error) => Results.Json(new { error }, statusCode: 400);

app.MapGet("/.well-known/openid-configuration", (HttpRequest request) =>
{
    var issuer = Issuer(request);
    return Results.Json(new
    {
        issuer,
        authorization_endpoint = issuer + "/connect/authorize",
        token_endpoint = issuer + "/connect/token",
        userinfo_endpoint = issuer + "/connect/userinfo",
        end_session_endpoint = issuer + "/connect/endsession",
        jwks_uri = issuer + "/.well-known/jwks",
        response_types_supported = new[] { "code" },
        response_modes_supported = new[] { "form_post", "query" },
        grant_types_supported = new[] { "authorization_code", "refresh_token" },
        code_challenge_methods_supported = new[] { "S256" },
        subject_types_supported = new[] { "public" },
        id_token_signing_alg_values_supported = new[] { "RS256" }
    });
});

app.MapGet("/.well-known/jwks", () =>
{
    var key = rsa.ExportParameters(false);
    return Results.Json(new
    {
        keys = new[]
        {
            new { kty = "RSA", use = "sig", alg = "RS256", kid = keyId, n = Base64Url.EncodeToString(key.Modulus), e = Base64Url.EncodeToString(key.Exponent) }
        }
    });
});

// Any GET request gets the sign-in form, whatever its client_id or response_type, unlike a real
// OpenID Connect server, which validates the authorize request before showing a login page.
app.MapGet("/connect/authorize", (HttpRequest request) => LoginForm(request.Query, ""));

app.MapPost("/connect/authorize", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var userName = form["username"].ToString();
    // Only client_id is checked, and the code goes to whatever redirect_uri the form names, unlike
    // a real OpenID Connect server, which refuses redirect URIs not registered for the client.
    if (form["client_id"] != clientId)
    {
        return Results.BadRequest("unknown client_id");
    }

    // A configured user name alone signs in, with no password, unlike the ABP AuthServer's login,
    // which checks the password.
    if (!users.ContainsKey(userName))
    {
        return LoginForm(form, userName == "" ? "Enter a user name." : $"Unknown user name {WebUtility.HtmlEncode(userName)}.");
    }

    var code = Handle();
    codes[code] = new Code(
        new Grant(users[userName]["UserName"]!, form["_tenant"].ToString(), Handle(), form["scope"].ToString()),
        form["redirect_uri"].ToString(), form["nonce"].ToString(), form["code_challenge"].ToString());
    var response = new Dictionary<string, string> { ["code"] = code, ["state"] = form["state"].ToString() };
    return form["response_mode"] == "form_post"
        ? Form(form["redirect_uri"].ToString(), response)
        : Results.Redirect(QueryHelpers.AddQueryString(form["redirect_uri"].ToString(), response!));
});

app.MapPost("/connect/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    if (form["client_id"] != clientId || form["client_secret"] != clientSecret)
    {
        return Results.Json(new { error = "invalid_client" }, statusCode: 401);
    }

    if (form["grant_type"] == "authorization_code")
    {
        var verifier = Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString())));
        return codes.TryRemove(form["code"].ToString(), out var code) && code.RedirectUri == form["redirect_uri"] &&
               code.CodeChallenge == verifier && code.Grant.Tenant == form["_tenant"].ToString()
            ? Tokens(request, code.Grant, code.Nonce)
            : Refused("invalid_grant");
    }

    if (form["grant_type"] != "refresh_token")
    {
        return Refused("unsupported_grant_type");
    }

    // Rotated, a refresh token is spent and a new one comes with the tokens; else it stays valid.
    var rotate = app.Configuration.GetValue("RotateRefreshTokens", true);
    var refreshToken = form["refresh_token"].ToString();
    return (rotate ? refreshTokens.TryRemove(refreshToken, out var grant) : refreshTokens.TryGetValue(refreshToken, out grant))
        ? Tokens(request, grant, null, rotate)
        : Refused("invalid_grant");
});

app.MapMethods("/connect/userinfo", ["GET", "POST"], (HttpRequest request) =>
    LiveGrant(request) is { } grant
        ? Results.Json(new
        {
            sub = grant.User, preferred_username = grant.User,
            given_name = users[grant.User]["GivenName"], family_name = users[grant.User]["FamilyName"]
        })
        : Results.Unauthorized());

app.MapGet("/connect/endsession", (HttpRequest request) =>
{
    // The hint is one of this server's id tokens: its signature is the one this key gives its data again.
    var hint = request.Query["id_token_hint"].ToString().Split('.');
    if (hint.Length == 3 && Sign(hint[0] + "." + hint[1]) == hint[2])
    {
        var sessionId = JsonDocument.Parse(Base64Url.DecodeFromChars(hint[1])).RootElement.GetProperty("sid").GetString();
        foreach (var revoked in refreshTokens.Where(t => t.Value.SessionId == sessionId))
        {
            refreshTokens.TryRemove(revoked.Key, out _);
        }
    }

    var redirectUri = request.Query["post_logout_redirect_uri"].ToString();
    var state = request.Query["state"].ToString();
    return redirectUri == ""
        ? Results.Text("Signed out.")
        : Results.Redirect(state == "" ? redirectUri : QueryHelpers.AddQueryString(redirectUri, "state", state));
});

// The downstream API: echoes what reached it through the BFF's proxy.
app.Map("/api/{**path}", (HttpRequest request) =>
{
    var grant = LiveGrant(request);
    return Results.Json(new
    {
        path = request.Path.Value,
        authorization = request.Headers.Authorization.ToString() is { Length: > 0 } authorization ? authorization : null,
        user = grant?.User,
        tenant = grant?.Tenant,
        tenantHeaders = request.Headers["__tenant"].ToArray(),
        forwardedHost = request.Headers["X-Forwarded-Host"].ToString(),
        forwardedProto = request.Headers["X-Forwarded-Proto"].ToString()
    });
});

app.Run();

record Grant(string User, string Tenant, string SessionId, string Scope);

record Code(Grant Grant, string RedirectUri, string Nonce, string CodeChallenge);
