// Stand-in for ABP's ASP.NET Core MVC packages (Volo.Abp.AspNetCore.Mvc, its UI bundling and libs),
// which NuGet here does not serve. The module serves MVC controllers; the options classes are plain
// options classes, and the ABP UI that reads them is not rebuilt.
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Modularity;

namespace Volo.Abp.AspNetCore.Mvc
{
    public class AbpAspNetCoreMvcModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddControllers();
        }
    }
}

namespace Volo.Abp.AspNetCore.Mvc.AntiForgery
{
    public class AbpAntiForgeryOptions
    {
        public bool AutoValidate { get; set; } = true;

        public CookieBuilder TokenCookie { get; } = new();
    }
}

namespace Volo.Abp.AspNetCore.Mvc.UI.Bundling
{
    public class AbpBundlingOptions
    {
        public BundleParameterDictionary Parameters { get; } = new();
    }

    public class BundleParameterDictionary
    {
        public bool InteractiveAuto { get; set; }
    }
}

namespace Volo.Abp.AspNetCore.Mvc.Libs
{
    public class AbpMvcLibsOptions
    {
        public bool CheckLibs { get; set; } = true;
    }
}
