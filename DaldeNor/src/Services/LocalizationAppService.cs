/*
 * Copies translations from the core localization manager into WPF application resources under
 * "Loc_"-prefixed keys, both whenever its language-changed event fires (once Initialize
 * subscribes) and directly in ApplyLanguage.
 */
using System.Windows;

using CYNOVIA.Core.Services;

namespace DaldeNor.Services;

public static class LocalizationAppService
{
    public static void Initialize()
    {
        CYNOVIA.Core.Services.LocalizationManager.LanguageChanged += (lang, dict) =>
        {
            var res = Application.Current?.Resources;
            // With no running WPF application there are no resources, so the translations are
            // dropped.
            if (res is null) return;
            foreach (var item in dict)
                res["Loc_" + item.Key] = item.Value;
        };
    }

    public static void ApplyLanguage(string lang)
    {
        var res = Application.Current?.Resources;
        var dict = CYNOVIA.Core.Services.LocalizationManager.GetTranslations(lang);
        if (res is not null)
            foreach (var item in dict)
                res["Loc_" + item.Key] = item.Value;

        // Resources are filled before the manager's language is set.
        CYNOVIA.Core.Services.LocalizationManager.SetLanguage(lang);
    }
}
