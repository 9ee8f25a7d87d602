/*
 * Starts the BFF in memory through a WebApplicationFactory shared by the class, without the
 * AuthServer. It checks the CORS policy with preflight and plain requests, and reads the ABP
 * options set at startup from the service provider.
 */
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Volo.Abp.AspNetCore.Mvc.AntiForgery;
using Volo.Abp.AspNetCore.Mvc.Libs;
using Volo.Abp.AspNetCore.Mvc.UI.Bundling;
using Volo.Abp.Localization;
using Xunit;

namespace Oblalix.Shared.Hosting.BFF.Tests;

public class ConfigurationTests : IClassFixture<WebApplicationFactory<Program>>
{
    private readonly WebApplicationFactory<Program> _factory;

    public ConfigurationTests(WebApplicationFactory<Program> factory)
    {
        _factory = factory;
    }

    [Theory]
    [InlineData("http://localhost:4200")]
    [InlineData("https://tenant1.example.test")]
    public async Task Cors_allows_configured_origins_with_credentials(string origin)
    {
        // This is a preflight: OPTIONS with Origin and Access-Control-Request-Method. An allowed
        // origin must come back as its exact value rather than *, because browsers reject a
        // wildcard when credentials are allowed.
        var request = new HttpRequestMessage(HttpMethod.Options, "/api/orders");
        request.Headers.Add("Origin", origin);
        request.Headers.Add("Access-Control-Request-Method", "GET");

        var response = await _factory.CreateClient().SendAsync(request);

        Assert.Equal(origin, Assert.Single(response.Headers.GetValues("Access-Control-Allow-Origin")));
        Assert.Equal("true", Assert.Single(response.Headers.GetValues("Access-Control-Allow-Credentials")));
    }

    [Fact]
    public async Task Cors_refuses_other_origins_and_exposes_the_abp_error_header()
    {
        var client = _factory.CreateClient();
        var refused = new HttpRequestMessage(HttpMethod.Options, "/api/orders");
        refused.Headers.Add("Origin", "https://elsewhere.test");
        refused.Headers.Add("Access-Control-Request-Method", "GET");
        // This is a plain GET rather than a preflight, because Access-Control-Expose-Headers is
        // sent on the actual response.
        var allowed = new HttpRequestMessage(HttpMethod.Get, "/api/orders");
        allowed.Headers.Add("Origin", "http://localhost:4200");

        // A refused origin still gets an answer, just without Access-Control-Allow-Origin, which a
        // browser treats as refusal.
        Assert.False((await client.SendAsync(refused)).Headers.Contains("Access-Control-Allow-Origin"));
        var response = await client.SendAsync(allowed);
        Assert.Contains("_AbpErrorFormat", response.Headers.GetValues("Access-Control-Expose-Headers"));
    }

    [Fact]
    public void Configuration_jobs_set_their_options()
    {
        var services = _factory.Services;

        Assert.True(services.GetRequiredService<IOptions<AbpBundlingOptions>>().Value.Parameters.InteractiveAuto);
        // Assert.Equal compares the sequences in order, so the languages must be configured in
        // exactly this order.
        Assert.Equal(["zh-CN", "zh-Hans", "en"],
            services.GetRequiredService<IOptions<AbpLocalizationOptions>>().Value.Languages.Select(l => l.CultureName));
        Assert.False(services.GetRequiredService<IOptions<AbpMvcLibsOptions>>().Value.CheckLibs);
        var antiForgery = services.GetRequiredService<IOptions<AbpAntiForgeryOptions>>().Value;
        // Automatic antiforgery validation is off, while the token cookie is still sent only over
        // HTTPS and with Lax same-site.
        Assert.False(antiForgery.AutoValidate);
        Assert.Equal(Microsoft.AspNetCore.Http.SameSiteMode.Lax, antiForgery.TokenCookie.SameSite);
        Assert.Equal(Microsoft.AspNetCore.Http.CookieSecurePolicy.Always, antiForgery.TokenCookie.SecurePolicy);
    }
}
