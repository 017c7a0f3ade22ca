namespace Shared.Client.Resources;

using System.Globalization;

public static class I18NHelper
{
    /// <summary>
    /// Sets the UI culture from a locale such as "en-US" or "en_US"; an unknown locale is ignored.
    /// </summary>
    public static void SetLanguageFromLocale(string locale)
    {
        if (string.IsNullOrWhiteSpace(locale))
        {
            return;
        }

        try
        {
            var culture = CultureInfo.GetCultureInfo(locale.Replace('_', '-'), predefinedOnly: true);
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            CultureInfo.CurrentUICulture = culture;
        }
        catch (CultureNotFoundException)
        {
        }
    }
}
