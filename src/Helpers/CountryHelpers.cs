/*
 * Maps the RESTCountries data set to the app's Country record and names each country in a
 * requested language. Both public entry points go through the bool-taking ToCountry. A blank or
 * "eng" language keeps the common English name. Any other code looks up that translation and falls
 * back to the English name when it is missing.
 */
using RESTCountries.NET.Services;
using RestCountry = RESTCountries.NET.Models.Country;

namespace dalrimex.Core.Helpers;

public static class CountryHelpers
{
    /// <summary>
    /// Built once when the type loads; lookups ignore case, so "us" and "US" find the same entry.
    /// </summary>
    private static readonly Dictionary<string, RestCountry> _countriesByCca2 = RestCountriesService.GetAllCountries().ToDictionary(c => c.Cca2, StringComparer.InvariantCultureIgnoreCase);
    private const string DefaultLanguage = "eng";

    public static IEnumerable<Country> GetCountries(string language = DefaultLanguage)
    {
        var useDefaultLanguage = string.IsNullOrWhiteSpace(language) ||
                                 language.Equals(DefaultLanguage, StringComparison.InvariantCultureIgnoreCase);

        return RestCountriesService.GetAllCountries()
            .Select(x => ToCountry(x, useDefaultLanguage, language))
            .OrderBy(x => x.Name);
    }

    public static bool TryParseCountryByCca2(string cca2, out Country? country, string language = "eng")
    {
        // A null cca2 makes this lookup throw rather than return false.
        if (!_countriesByCca2.TryGetValue(cca2, out var c))
        {
            country = null;
            return false;
        }

        country = ToCountry(c, language);
        return true;
    }

    private static Country ToCountry(this RestCountry country, string? language)
    {
        var useDefaultLanguage = string.IsNullOrWhiteSpace(language) || language.Equals(DefaultLanguage, StringComparison.InvariantCultureIgnoreCase);
        return ToCountry(country, useDefaultLanguage, language);
    }

    private static Country ToCountry(this RestCountry country, bool useDefaultLanguage, string? language)
    {
        var translation = useDefaultLanguage || !country.Translations.TryGetValue(language!, out var t)
            ? country.Name.Common
            : t.Common;

        return new Country(country.Cca2, country.Cca3, translation);
    }
}
