// Stand-in for ABP's CORS policy extension (Volo.Abp.AspNetCore), which NuGet here does not serve:
// ABP's error responses carry the header _AbpErrorFormat, and this exposes it to the browser.
using Microsoft.AspNetCore.Cors.Infrastructure;

namespace Microsoft.AspNetCore.Cors;

public static class AbpCorsPolicyBuilderExtensions
{
    public static CorsPolicyBuilder WithAbpExposedHeaders(this CorsPolicyBuilder builder)
    {
        return builder.WithExposedHeaders("_AbpErrorFormat");
    }
}
