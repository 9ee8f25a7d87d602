/*
 * Registers host settings on the service collection, each as a chainable extension that returns
 * the same collection: a default CORS policy built from configured origins, bundling parameters,
 * the UI languages, library checking, and which forwarded headers are applied. Each method only
 * sets options, and they can be called in any order.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;
using Volo.Abp;
using Volo.Abp.AspNetCore.Mvc;
using Volo.Abp.AspNetCore.Mvc.Libs;
using Volo.Abp.AspNetCore.Mvc.UI.Bundling;
using Volo.Abp.Localization;
using Microsoft.AspNetCore.HttpOverrides;

namespace Oblalix.Shared.Hosting.BFF;

public static class BlazorWebAppSharedConfigurationExtensions
{
    public static IServiceCollection ConfigureCors(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddCors(options =>
        {
            options.AddDefaultPolicy(builder => builder
                .WithOrigins(
                    configuration["App:CorsOrigins"]?
                        .Split(",", StringSplitOptions.RemoveEmptyEntries)
                        .Select(o => o.Trim().RemovePostFix("/"))
                        .ToArray() ?? [])
                .WithAbpExposedHeaders()
                .SetIsOriginAllowedToAllowWildcardSubdomains()
                .AllowAnyHeader()
                .AllowAnyMethod()
                .AllowCredentials());
        });

        return services;
    }

    public static IServiceCollection ConfigureBundles(this IServiceCollection services)
    {
        services.Configure<AbpBundlingOptions>(options =>
        {
            options.Parameters.InteractiveAuto = true;
        });

        return services;
    }

    public static IServiceCollection ConfigureLocalization(this IServiceCollection services)
    {
        services.Configure<AbpLocalizationOptions>(options =>
        {
            // zh-CN and zh-Hans are registered separately with the same display name, so either
            // culture tag from a request resolves to a configured language.
            options.Languages.Add(new LanguageInfo("zh-CN", "zh-CN", "简体中文"));
            options.Languages.Add(new LanguageInfo("zh-Hans", "zh-Hans", "简体中文"));
            options.Languages.Add(new LanguageInfo("en", "en", "English"));
        });

        return services;
    }

    public static IServiceCollection ConfigureMvcLibs(this IServiceCollection services)
    {
        services.Configure<AbpMvcLibsOptions>(options =>
        {
            // Turns off the check that client-side libraries are installed.
            options.CheckLibs = false;
        });

        return services;
    }

    /// <summary>
    /// 统一配置 ForwardedHeaders：把反向代理（nginx/Caddy）传入的 X-Forwarded-For/Proto/Host 写回
    /// HttpContext，否则 OIDC 回调时 ABP CurrentTenant 解析 {0}.yourdomain.com 的动态租户会丢 X-Forwarded-Host 失败。
    /// </summary>
    public static IServiceCollection ConfigureForwardedHeaders(this IServiceCollection services)
    {
        services.Configure<ForwardedHeadersOptions>(options =>
        {
            options.ForwardedHeaders = ForwardedHeaders.XForwardedFor
                                     | ForwardedHeaders.XForwardedProto
                                     | ForwardedHeaders.XForwardedHost;
            // Emptying both lists means forwarded headers are applied whatever address the request
            // came from. ForwardLimit 1 applies only the last value of each header, which is the
            // one added by the nearest hop.
            options.KnownProxies.Clear();
            options.KnownIPNetworks.Clear();
            options.ForwardLimit = 1;
        });

        return services;
    }
}
