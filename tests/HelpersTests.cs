using dalrimex.Core.Helpers;

namespace dalrimex.Core.Tests;

public class HelpersTests
{
    [Fact]
    public void Countries_are_named_in_the_language_asked_and_found_by_code()
    {
        var english = CountryHelpers.GetCountries().ToList();
        var french = CountryHelpers.GetCountries("fra").ToList();

        Assert.Contains(new Country("DE", "DEU", "Germany"), english);
        Assert.Contains(new Country("DE", "DEU", "Allemagne"), french);
        Assert.Equal(french.Select(c => c.Name).Order(), french.Select(c => c.Name));
        Assert.True(CountryHelpers.TryParseCountryByCca2("de", out var germany, "deu"));
        Assert.Equal("Deutschland", germany!.Name);
        Assert.False(CountryHelpers.TryParseCountryByCca2("XX", out _));
    }
}
