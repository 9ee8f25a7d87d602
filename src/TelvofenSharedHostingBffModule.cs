/*
 * Sets up cookie sign-in with an optional OpenID Connect scheme for a backend-for-frontend host
 * and keeps sessions alive by renewing tokens. Sign-in stores the access token, refresh token and
 * expires_at in a long-lived cookie, and the tenant name is carried on both the authorize request
 * and the code exchange. On each cookie validation, ValidateBffPrincipalAsync checks expires_at
 * and, when it is close, exchanges the refresh token and rewrites the cookie through
 * ApplyRefreshedTokens. A process-wide lock and cache are shared so concurrent requests refresh
 * only once. Failed callbacks go to HandleRemoteFailureAsync, which retries the login once and
 * then shows a static re-login page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using Volo.Abp;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;

namespace Oblalix.Shared.Hosting.BFF;

/// <summary>
/// ABP configures the reverse proxy module before this one.
/// </summary>
[DependsOn(typeof(TelvofenSharedHostingReverseProxyModule))]
public class TelvofenSharedHostingBffModule : AbpModule
{
    private const string OidcLogCategory = "Oblalix.Shared.Hosting.BFF.OpenIdConnect";
    /// <summary>
    /// The presence of this cookie marks that one login retry has already been made after a failed
    /// callback.
    /// </summary>
    private const string LoginRetryCookieName = ".Oblalix.OidcLoginRetry";
    private const int DefaultRefreshThresholdMinutes = 5;
    /// <summary>
    /// The lock holds one permit and is static, so refreshes run one at a time within this process
    /// only, not across instances.
    /// </summary>
    private static readonly SemaphoreSlim RefreshLock = new(1, 1);
    // 刷新结果按换出它的旧 refresh_token 缓存，到新 access_token 过期为止。
    private static readonly MemoryCache LastRefreshedTokens = new(new MemoryCacheOptions());

    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        var configuration = context.Services.GetConfiguration();
        // Registers the IHttpClientFactory that the token refresh resolves from request services.
        context.Services.AddHttpClient();
        ConfigureAuthentication(context, configuration);
    }

    private void ConfigureAuthentication(ServiceConfigurationContext context, IConfiguration configuration)
    {
        var oidcAuthority = configuration["AuthServer:Authority"];
        var oidcClientId = configuration["AuthServer:ClientId"];
        var oidcClientSecret = configuration["AuthServer:ClientSecret"];
        var cookieName = configuration["AuthServer:CookieName"] ?? ".Bff.AuthCookies";

        var auth = context.Services.AddAuthentication(options =>
            {
                options.DefaultScheme = "Cookies";
                // With no authority configured, challenges go to the cookie scheme, which
                // redirects to LoginPath.
                options.DefaultChallengeScheme = string.IsNullOrWhiteSpace(oidcAuthority) ? "Cookies" : "oidc";
            })
            .AddCookie("Cookies", options =>
            {
                options.Cookie.Name = cookieName;
                options.Cookie.IsEssential = true;
                options.Cookie.SameSite = SameSiteMode.Lax;
                options.Cookie.SecurePolicy = CookieSecurePolicy.Always;
                // The 365-day sliding expiry, together with IsPersistent being forced in
                // OnSigningIn, keeps the cookie across browser restarts. In practice the session
                // ends only when a refresh fails and the cookie is signed out.
                options.ExpireTimeSpan = TimeSpan.FromDays(365);
                options.SlidingExpiration = true;
                options.LoginPath = "/Account/Login";
                options.LogoutPath = "/Account/Logout";
                options.Events.OnSigningIn = ctx =>
                {
                    ctx.Properties.IsPersistent = true;
                    return Task.CompletedTask;
                };
                options.Events.OnValidatePrincipal = ValidateBffPrincipalAsync;
            });

        if (!string.IsNullOrWhiteSpace(oidcAuthority) && !string.IsNullOrWhiteSpace(oidcClientId))
        {
            auth.AddOpenIdConnect("oidc", options =>
            {
                options.Authority = oidcAuthority;
                options.ClientId = oidcClientId;
                options.ClientSecret = oidcClientSecret;
                // Convert.ToBoolean accepts only "true" or "false", ignoring case, and throws
                // FormatException on any other text. A missing setting defaults to true.
                options.RequireHttpsMetadata = Convert.ToBoolean(configuration["AuthServer:RequireHttpsMetadata"] ?? "true");
                options.ResponseType = OpenIdConnectResponseType.Code;
                options.PushedAuthorizationBehavior = PushedAuthorizationBehavior.Disable;
                // The default response mode posts the callback from the identity provider's site.
                // These correlation and nonce cookies must be SameSite None to be sent with that
                // cross-site post, and None requires Secure.
                options.CorrelationCookie.SameSite = SameSiteMode.None;
                options.CorrelationCookie.SecurePolicy = CookieSecurePolicy.Always;
                options.NonceCookie.SameSite = SameSiteMode.None;
                options.NonceCookie.SecurePolicy = CookieSecurePolicy.Always;
                // Saving tokens puts access_token, refresh_token and expires_at into the cookie's
                // properties, which ValidateBffPrincipalAsync later reads.
                options.SaveTokens = true;
                options.GetClaimsFromUserInfoEndpoint = true;
                // preferred_username from the userinfo response fills both ClaimTypes.Name, which
                // is the configured name claim type, and a claim of its own name.
                options.ClaimActions.MapUniqueJsonKey(ClaimTypes.Name, "preferred_username");
                options.ClaimActions.MapUniqueJsonKey("preferred_username", "preferred_username");
                options.ClaimActions.MapUniqueJsonKey(ClaimTypes.GivenName, "given_name");
                options.ClaimActions.MapUniqueJsonKey(ClaimTypes.Surname, "family_name");
                options.TokenValidationParameters ??= new TokenValidationParameters();
                options.TokenValidationParameters.NameClaimType = ClaimTypes.Name;
                // AuthServer:Scopes is comma-separated. For example, "openid, profile,,email" adds
                // three scopes, because blank entries are dropped and spaces trimmed.
                foreach (var scope in (configuration["AuthServer:Scopes"] ?? "").Split(',',
                             StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    options.Scope.Add(scope);
                }

                options.Events.OnRedirectToIdentityProvider = context =>
                {
                    // The tenant comes from the current request's resolved tenant first. If that
                    // is empty, it falls back to one stored in the properties from an earlier
                    // challenge.
                    var tenant = context.HttpContext.RequestServices.GetRequiredService<ICurrentTenant>().Name;
                    if (string.IsNullOrWhiteSpace(tenant) &&
                        context.Properties?.Items.TryGetValue("tenant", out var storedTenant) == true)
                    {
                        tenant = storedTenant;
                    }

                    if (!string.IsNullOrWhiteSpace(tenant))
                    {
                        if (context.Properties != null)
                        {
                            // Stored in the properties so it survives the round trip and is
                            // available again when the authorization code arrives.
                            context.Properties.Items["tenant"] = tenant;
                        }

                        context.ProtocolMessage.Parameters["_tenant"] = tenant;
                    }

                    return Task.CompletedTask;
                };
                options.Events.OnAuthorizationCodeReceived = context =>
                {
                    // Sends the same tenant on the code-for-token exchange so both legs of the
                    // flow run in one tenant.
                    if (context.Properties?.Items.TryGetValue("tenant", out var storedTenant) == true
                        && !string.IsNullOrWhiteSpace(storedTenant))
                    {
                        if (context.TokenEndpointRequest != null)
                        {
                            context.TokenEndpointRequest.Parameters["_tenant"] = storedTenant;
                        }
                    }

                    return Task.CompletedTask;
                };
                options.Events.OnAuthenticationFailed = context =>
                {
                    // Only logs; the handler's default failure processing then continues.
                    context.HttpContext.RequestServices
                        .GetRequiredService<ILoggerFactory>()
                        .CreateLogger(OidcLogCategory)
                        .LogWarning(context.Exception,
                            "OIDC 认证票据校验失败：{Message}；Path={Path}",
                            context.Exception?.Message,
                            context.HttpContext.Request.Path.Value);
                    return Task.CompletedTask;
                };
                options.Events.OnTokenValidated = context =>
                {
                    return Task.CompletedTask;
                };
                options.Events.OnRemoteFailure = context =>
                {
                    // Failures on the callback path are fully handled by HandleRemoteFailureAsync.
                    return HandleRemoteFailureAsync(context);
                };
            });
        }
    }

    /// <summary>
    /// BFF 侧 access_token 续期：Cookie 验证阶段检查 expires_at，临近过期（阈值可配置，默认 5 分钟）则用
    /// refresh_token 到 AuthServer 的 /connect/token 换新 token 并回写 Cookie。
    /// 用户只要保持活跃，就不会因为 access_token 过期而被踢出。
    /// 同进程内用 SemaphoreSlim 防止多请求同时刷新；refresh_token 失败则签出 Cookie 回到登录页。
    /// </summary>
    private static async Task ValidateBffPrincipalAsync(CookieValidatePrincipalContext context)
    {
        // Runs on every authenticated request. If it rejects the principal, the current request
        // becomes anonymous.
        var http = context.HttpContext;

        // 1. 读 Cookie 里保存的 token 元数据
        var tokens = context.Properties.GetTokens().ToList();
        // Cookies issued without OpenID Connect have no refresh_token and are never renewed or
        // rejected here.
        var refreshToken = tokens.FirstOrDefault(t => t.Name == "refresh_token")?.Value;

        if (string.IsNullOrWhiteSpace(refreshToken))
        {
            // 没有 refresh_token（旧 Cookie 或未用 OIDC 登录），跳过续期逻辑
            return;
        }

        var configuration = http.RequestServices.GetRequiredService<IConfiguration>();
        // A missing or non-integer setting falls back to 5 minutes. A negative value delays
        // refresh until the token is already that many minutes past expiry.
        var refreshThresholdMinutes = int.TryParse(
            configuration["AuthServer:TokenRefreshThresholdMinutes"],
                out var configuredMinutes)
            ? configuredMinutes
            : DefaultRefreshThresholdMinutes;

        // ApplyRefreshedTokens writes expires_at in round-trip "o" format. A missing or unparsable
        // value becomes MinValue, which always triggers a refresh.
        if (!DateTimeOffset.TryParse(tokens.FirstOrDefault(t => t.Name == "expires_at")?.Value,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind,
                out var expiresAt))
        {
            expiresAt = DateTimeOffset.MinValue;
        }

        // 若还剩超过阈值分钟数，直接放行，不触发网络请求
        if (expiresAt > DateTimeOffset.UtcNow.AddMinutes(refreshThresholdMinutes))
        {
            // Example with a 5-minute threshold and expiry at 12:10: at 12:00 the expiry is after
            // 12:05, so the request passes without a refresh. At 12:06 it is not after 12:11, so a
            // refresh follows.
            return;
        }

        var logger = http.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger(OidcLogCategory);

        // 2. 串行化刷新，避免并发并行请求都去换 token（会导致部分请求 token 不一致）
        await RefreshLock.WaitAsync(http.RequestAborted);
        // The wait sits outside the try, so a wait cancelled by an aborted request throws before
        // the finally block and never releases a permit it did not take.
        try
        {
            // 还有一种情况，两个请求都进来了，到这里时，都认为需要刷新，然后只有第一个是实际执行了刷新，
            // 第二个请求到这里时取回同一 refresh_token 换出的、比 Cookie 里更新的 token，不再刷新
            if (LastRefreshedTokens.TryGetValue(refreshToken,
                    out (string AccessToken, string? RefreshToken, DateTimeOffset ExpiresAt) cached)
                && cached.ExpiresAt > expiresAt)
            {
                // The cached result is reused only if it expires later than the cookie's token. A
                // second request holding the same old refresh token therefore adopts the first
                // request's result instead of spending that refresh token again.
                ApplyRefreshedTokens(context, tokens, cached);
                return;
            }

            var authority = configuration["AuthServer:Authority"];
            // A trailing slash on the authority is trimmed before "/connect/token" is appended, so
            // the path never has a doubled slash.
            var tokenEndpoint = (authority ?? string.Empty).TrimEnd('/') + "/connect/token";
            var form = new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = refreshToken,
                ["client_id"] = configuration["AuthServer:ClientId"] ?? string.Empty
            };
            var clientSecret = configuration["AuthServer:ClientSecret"];
            // The secret is included only when configured, which lets a client without a secret
            // refresh as well.
            if (!string.IsNullOrWhiteSpace(clientSecret))
            {
                form["client_secret"] = clientSecret;
            }

            using var client = http.RequestServices.GetRequiredService<IHttpClientFactory>().CreateClient();
            using var response = await client.PostAsync(tokenEndpoint, new FormUrlEncodedContent(form), http.RequestAborted);
            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync(http.RequestAborted);
                logger.LogWarning(
                    "BFF 刷新 access_token 失败（{Status}）：{Body}；将清空登录 Cookie 让用户重新登录。",
                    (int)response.StatusCode,
                    body);
                // Rejecting makes this request anonymous, and signing out deletes the cookie, so
                // the next request starts a fresh challenge.
                context.RejectPrincipal();
                await http.SignOutAsync(context.Scheme.Name);
                return;
            }

            var payload = await response.Content.ReadAsStringAsync(http.RequestAborted);
            using var document = System.Text.Json.JsonDocument.Parse(payload);
            var root = document.RootElement;
            var newAccessToken = root.TryGetProperty("access_token", out var at)
                ? at.GetString()
                : null;
            if (string.IsNullOrWhiteSpace(newAccessToken))
            {
                logger.LogWarning("BFF 刷新 access_token 的响应缺少 access_token，将清空登录 Cookie。");
                context.RejectPrincipal();
                await http.SignOutAsync(context.Scheme.Name);
                return;
            }

            var newRefreshToken = root.TryGetProperty("refresh_token", out var rt)
                ? rt.GetString()
                : null;
            // If expires_in is missing or not a 32-bit integer, the new token is assumed to last
            // 3600 seconds.
            var expiresIn = root.TryGetProperty("expires_in", out var exp) && exp.TryGetInt32(out var expSec)
                ? expSec
                : 3600;
            var updated = (
                newAccessToken,
                newRefreshToken,
                ExpiresAt: DateTimeOffset.UtcNow.AddSeconds(expiresIn));
            // The entry is keyed by the spent refresh token and expires absolutely with the new
            // access token. For example, with expires_in 600, later requests can reuse it for ten
            // minutes.
            LastRefreshedTokens.Set(refreshToken, updated, updated.ExpiresAt);
            ApplyRefreshedTokens(context, tokens, updated);
        }
        catch (Exception ex)
        {
            // Network, parsing and cancellation errors all land here. The principal and cookie are
            // left unchanged, so the request continues and the next validation tries again.
            logger.LogWarning(ex, "BFF 刷新 access_token 时发生异常，已跳过本次续期。");
        }
        finally
        {
            RefreshLock.Release();
        }
    }

    /// <summary>
    /// Builds the new token set from the cookie's existing tokens, so any other saved tokens such
    /// as id_token are kept.
    /// </summary>
    private static void ApplyRefreshedTokens(
        CookieValidatePrincipalContext context,
        List<AuthenticationToken> tokens,
        (string AccessToken, string? RefreshToken, DateTimeOffset ExpiresAt) refreshed)
    {
        // 响应里没有新的 refresh_token（未轮换）时保留原来的
        tokens.RemoveAll(t => t.Name is "access_token" or "expires_at"
                              || (t.Name == "refresh_token" && !string.IsNullOrWhiteSpace(refreshed.RefreshToken)));
        tokens.Add(new AuthenticationToken { Name = "access_token", Value = refreshed.AccessToken });
        if (!string.IsNullOrWhiteSpace(refreshed.RefreshToken))
        {
            tokens.Add(new AuthenticationToken { Name = "refresh_token", Value = refreshed.RefreshToken });
        }
        tokens.Add(new AuthenticationToken
        {
            Name = "expires_at",
            Value = refreshed.ExpiresAt.ToString("o", System.Globalization.CultureInfo.InvariantCulture)
        });
        // StoreTokens replaces the whole stored token set. Setting ShouldRenew makes the cookie
        // handler reissue the cookie with these properties on this response.
        context.Properties.StoreTokens(tokens);
        context.ShouldRenew = true;
    }

    /// <summary>
    /// Always takes over the callback response: it redirects when already signed in, redirects to
    /// login once, or writes the re-login page.
    /// </summary>
    private static Task HandleRemoteFailureAsync(RemoteFailureContext context)
    {
        var httpContext = context.HttpContext;

        httpContext.RequestServices
            .GetRequiredService<ILoggerFactory>()
            .CreateLogger(OidcLogCategory)
            .LogWarning(
                context.Failure,
                "OIDC 回调处理失败，按重复回调兜底：{Message}；Path={Path}；Query={Query}",
                context.Failure?.Message,
                httpContext.Request.Path.Value,
                httpContext.Request.QueryString.Value);

        // Marks the response as handled so the handler's default error handling does not run after
        // this method writes its own response.
        context.HandleResponse();

        var returnUrl = ResolveReturnUrl(context);

        // 回调已经在共享 Cookie 中建立有效认证时，直接跳转。
        if (httpContext.User?.Identity?.IsAuthenticated == true)
        {
            // A repeated callback whose request already carries a valid cookie is treated as
            // success.
            httpContext.Response.Redirect(returnUrl);
            return Task.CompletedTask;
        }

        // 首次远程登录失败时，再走一次 challenge，避免把反向代理导致的瞬时失败直接暴露给用户。
        if (!httpContext.Request.Cookies.ContainsKey(LoginRetryCookieName))
        {
            // First failure: this marker is set for two minutes and the user goes back through
            // login with the escaped return URL. A failure within those two minutes reaches the
            // page below, while one after that counts as a first failure again.
            httpContext.Response.Cookies.Append(
                LoginRetryCookieName,
                "1",
                new CookieOptions
                {
                    HttpOnly = true,
                    Secure = true,
                    SameSite = SameSiteMode.Lax,
                    Path = "/",
                    Expires = DateTimeOffset.UtcNow.AddMinutes(2)
                });
            httpContext.Response.Redirect("/Account/Login?returnUrl=" + Uri.EscapeDataString(returnUrl));
            return Task.CompletedTask;
        }

        // 第二次仍失败时删除重试 Cookie，返回有限并发的轻量页面，避免请求风暴。
        httpContext.Response.Cookies.Delete(LoginRetryCookieName);
        // The page is served with status 200 and no-store, so it is not cached and its only action
        // is a plain link back to login.
        httpContext.Response.StatusCode = StatusCodes.Status200OK;
        httpContext.Response.ContentType = "text/html; charset=utf-8";
        httpContext.Response.Headers.CacheControl = "no-store";

        return httpContext.Response.WriteAsync(
            "<!doctype html><html lang=\"zh-CN\"><head><meta charset=\"utf-8\"/><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"/>" +
            "<title>登录会话已失效</title></head><body style=\"margin:0;padding:48px 20px;text-align:center;font-family:system-ui,-apple-system,'Segoe UI',sans-serif;color:#333\">" +
            "<h3 style=\"margin:0 0 12px\">登录会话已失效</h3>" +
            "<p style=\"margin:0 0 24px;color:#666\">请点击下方按钮重新登录。</p>" +
            "<a href=\"/Account/Login\" style=\"display:inline-block;padding:10px 24px;background:#1677ff;color:#fff;border-radius:4px;text-decoration:none\">重新登录</a>" +
            "</body></html>");
    }

    /// <summary>
    /// Only local paths are kept. "/orders" is returned unchanged, while "//host/x", an absolute
    /// URL, or an empty value all become "/".
    /// </summary>
    private static string ResolveReturnUrl(RemoteFailureContext context)
    {
        var returnUrl = context.Properties?.RedirectUri;
        if (!string.IsNullOrWhiteSpace(returnUrl) && returnUrl.StartsWith('/') && !returnUrl.StartsWith("//"))
        {
            return returnUrl;
        }

        return "/";
    }
}
