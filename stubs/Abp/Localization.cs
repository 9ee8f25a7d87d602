// Stand-in for ABP's localization options (Volo.Abp.Localization), which NuGet here does not serve:
// the list of languages an application offers.
using System.Collections.Generic;

namespace Volo.Abp.Localization;

public class AbpLocalizationOptions
{
    public List<LanguageInfo> Languages { get; } = new();
}

public class LanguageInfo
{
    public LanguageInfo(string cultureName, string uiCultureName, string displayName)
    {
        CultureName = cultureName;
        UiCultureName = uiCultureName;
        DisplayName = displayName;
    }

    public string CultureName { get; }

    public string UiCultureName { get; }

    public string DisplayName { get; }
}
