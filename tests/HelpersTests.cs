/*
 * Exercises the static helpers and extension methods of the core library by calling each one with
 * ordinary, edge and failing inputs and asserting the exact result. Small private records,
 * validators, interfaces and a specification are declared next to the tests that feed them. Each
 * fact stands alone and shares no state with the others. Together they pin down the contracts
 * callers rely on: country lookup and ordering, ISO 8601 duration text, string, JSON and date
 * utilities, claims parsing, workbook layout, JSON converters, DTO equality and HTTP status
 * exceptions.
 */
using System.Security.Claims;
using System.Text.Json;
using Ardalis.Specification;
using ClosedXML.Excel;
using dalrimex.Core.Converters;
using dalrimex.Core.Dtos;
using dalrimex.Core.Exceptions;
using dalrimex.Core.Extensions;
using dalrimex.Core.Helpers;
using FluentValidation;
using Microsoft.AspNetCore.Http;
using OneOf;

namespace dalrimex.Core.Tests;

public class HelpersTests
{
    [Fact]
    public void Countries_are_named_in_the_language_asked_and_found_by_code()
    {
        // Without an argument the names come back in English. A three-letter language code selects
        // another translation, while the country codes stay the same in both lists.
        var english = CountryHelpers.GetCountries().ToList();
        var french = CountryHelpers.GetCountries("fra").ToList();

        Assert.Contains(new Country("DE", "DEU", "Germany"), english);
        Assert.Contains(new Country("DE", "DEU", "Allemagne"), french);
        // Comparing each list with its own sorted names checks that GetCountries returns countries
        // already ordered by their translated name.
        Assert.Equal(english.Select(c => c.Name).Order(), english.Select(c => c.Name));
        Assert.Equal(french.Select(c => c.Name).Order(), french.Select(c => c.Name));
        // The lookup ignores the case of the two-letter code ("de" finds DE), and the third
        // argument picks the language of the returned name.
        Assert.True(CountryHelpers.TryParseCountryByCca2("de", out var germany, "deu"));
        Assert.Equal("Deutschland", germany!.Name);
        Assert.False(CountryHelpers.TryParseCountryByCca2("XX", out _));
    }

    private sealed record Booking(string? Duration);

    private sealed class BookingValidator : AbstractValidator<Booking>
    {
        /// <summary>
        /// Custom hands the FluentValidation context to ValidateIso8601Duration, which records any
        /// failure under the name "Duration". The parsed value is discarded because only validity
        /// matters here.
        /// </summary>
        public BookingValidator() => RuleFor(x => x.Duration).Custom((value, context) => context.ValidateIso8601Duration("Duration", value, out _));
    }

    [Fact]
    public void Iso8601_durations_are_formatted_parsed_and_validated()
    {
        Assert.Equal("P1DT2H3M4S", new TimeSpan(1, 2, 3, 4).TimeSpanToIso8601Duration());
        // The expected text fits whole months being counted first: Jan 30 plus one month lands on
        // Feb 28 in 2026, then two days and three hours remain up to Mar 2 03:00.
        Assert.Equal("P1M2DT3H", Iso8601DurationHelpers.GetIso8601Duration(new DateTime(2026, 1, 30), new DateTime(2026, 3, 2, 3, 0, 0)));
        Assert.Equal(TimeSpan.FromMinutes(90), "PT1H30M".Iso8601DurationToTimeSpan());
        // 425 days is 365 for the year plus 2 × 30 for the months, so years and months become
        // fixed day counts.
        Assert.Equal(TimeSpan.FromDays(425), "P1Y2M".Iso8601DurationToTimeSpan());
        // Blank text and an unknown designator both give null instead of throwing.
        Assert.Null(" ".Iso8601DurationToTimeSpan());
        Assert.Null("P1X".Iso8601DurationToTimeSpan());

        var validator = new BookingValidator();
        Assert.True(validator.Validate(new Booking("P2D")).IsValid);
        Assert.True(validator.Validate(new Booking("P3Y6M4DT12H30M5S")).IsValid);
        // A null duration passes, so an absent value is not treated as an error.
        Assert.True(validator.Validate(new Booking(null)).IsValid);
        // A leading minus sign gives a readable duration that the rule then refuses as not
        // positive. A minus inside the components (next line) makes the text itself invalid.
        Assert.Equal("Must be positive", Assert.Single(validator.Validate(new Booking("-P2D")).Errors).ErrorMessage);
        Assert.StartsWith("'Duration' is not valid.", Assert.Single(validator.Validate(new Booking("P-2D")).Errors).ErrorMessage);
        Assert.StartsWith("'Duration' is not valid.", Assert.Single(validator.Validate(new Booking("P2X")).Errors).ErrorMessage);
        Assert.Equal([true, true, false, false], new[] { null, "PT5M", "P-1D", "soon" }.Select(Iso8601DurationHelpers.IsValidIso8601Duration));
    }

    private interface INamed { string Name { get; } }
    private interface IAged : INamed { int Age { get; } }
    /// <summary>
    /// Name is declared again here as well as in INamed, so the reflection test below can check
    /// that it appears only once.
    /// </summary>
    private interface IPerson : IAged, INamed { string Name { get; } }

    private sealed class Cheapest : Specification<Booking>
    {
        /// <summary>
        /// Trace for the test data: P9D is dropped, descending ordinal order gives P4D, P3D, P2D,
        /// P1D, skipping one and taking two leaves P3D, P2D.
        /// </summary>
        public Cheapest() => Query.Where(b => b.Duration != "P9D").OrderByDescending(b => b.Duration).Skip(1).Take(2);
    }

    [Fact]
    public void Text_collection_and_reflection_helpers_give_what_their_callers_expect()
    {
        // The pattern accepts non-ASCII letters and an apostrophe in the local part and the
        // domain.
        Assert.Matches(EmailHelpers.EmailRegex(), "jösé.o'neil@exämple.co.uk");
        Assert.DoesNotMatch(EmailHelpers.EmailRegex(), "no-at.example.com");
        // Null counts as valid, and both the 3-digit and the mixed-case 6-digit forms pass. Four
        // digits or an empty string fail.
        Assert.Equal([true, true, true, false, false], new[] { null, "#fff", "#A1b2C3", "#ffff", "" }.Select(StringExtension.IsStringValidColorHex));
        // The script element and its content are removed, while allowed markup such as b is kept.
        Assert.Equal("<b>bold</b>", "<b>bold</b><script>alert(1)</script>".SanitizeHtmlContent());

        Assert.True("""{"Duration":"P1D"}""".TryParseJson<Booking>(out var booking));
        Assert.Equal("P1D", booking!.Duration);
        Assert.False("{".TryParseJson<Booking>(out _));
        // A trailing comma and a comment are accepted, so the check reads JSON leniently.
        // Truncated input still fails.
        Assert.True("[1, 2, /* two */]".IsValidJsonString());
        Assert.False("[1".IsValidJsonString());

        // Each day from the start date to the end date, both included, is returned at midnight.
        // The times of day are dropped, and the range crosses from Feb 28 to Mar 1.
        Assert.Equal([new DateTime(2026, 2, 27), new DateTime(2026, 2, 28), new DateTime(2026, 3, 1)],
            DateTimeHelpers.EachDay(new DateTime(2026, 2, 27, 18, 0, 0), new DateTime(2026, 3, 1, 6, 0, 0)));
        // Pairs keep the source order, never pair an element with itself and never repeat a pair
        // in reverse.
        Assert.Equal([(1, 2), (1, 3), (2, 3)], new[] { 1, 2, 3 }.GetUniquePairs());
        Assert.Equal(["Age", "Name"], typeof(IPerson).GetAllInterfaceProperties().Select(p => p.Name).Order());
        // A type that is not an interface gives ArgumentException.
        Assert.Throws<ArgumentException>(() => typeof(Booking).GetAllInterfaceProperties());

        var bookings = new[] { "P1D", "P9D", "P3D", "P2D", "P4D" }.Select(d => new Booking(d));
        Assert.Equal(["P3D", "P2D"], bookings.WithSpecification(new Cheapest()).Select(b => b.Duration));

        // Both readers parse the NameIdentifier claim as a Guid. The Try form returns null when
        // the claim is not a Guid, and the plain form throws InvalidOperationException when there
        // is no such claim.
        var user = Guid.NewGuid();
        var principal = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, user.ToString())]));
        Assert.Equal(user, principal.GetIdentityUserId());
        Assert.Equal(user, principal.TryGetIdentityUserId());
        Assert.Null(new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, "x")])).TryGetIdentityUserId());
        Assert.Throws<InvalidOperationException>(() => new ClaimsPrincipal().GetIdentityUserId());
    }

    [Fact]
    public void Workbook_holds_the_sheet_its_cells_and_a_table_over_the_longest_row()
    {
        // The rows have different lengths, and Ann's second cell is null, so this shows how gaps
        // and short rows are written.
        var bytes = ExcelHelpers.GenerateWorkBook("People", [["Name", "Age", "City"], ["Ann", null!], ["Bob", "40", "Oslo"]]);

        using var workbook = new XLWorkbook(new MemoryStream(bytes));
        var sheet = Assert.Single(workbook.Worksheets);
        Assert.Equal("People", sheet.Name);
        // A null cell and a cell missing from a short row both read back as empty strings.
        Assert.Equal(["Ann", "", "", "Bob", "40", "Oslo"], sheet.Range("A2:C3").Cells().Select(c => c.GetString()));
        var table = Assert.Single(sheet.Tables);
        // The table spans every row and as many columns as the longest row has (three here), and
        // the first row supplies the field names.
        Assert.Equal("A1:C3", table.RangeAddress.ToString());
        Assert.Equal(["Name", "Age", "City"], table.Fields.Select(f => f.Name));
    }

    /// <summary>
    /// The converter is attached to the property itself, so the plain options used below need no
    /// converter registered.
    /// </summary>
    private sealed record Field([property: System.Text.Json.Serialization.JsonConverter(typeof(OneOfConverter))] OneOf<string, List<Guid>> Value);

    [Fact]
    public void Converters_dtos_and_status_exceptions_keep_their_contracts()
    {
        var id = Guid.NewGuid();
        var options = new JsonSerializerOptions();
        // A JSON string maps to the string case (AsT0), and an array of Guids maps to the list
        // case (AsT1).
        Assert.Equal("text", JsonSerializer.Deserialize<Field>("""{"Value":"text"}""", options)!.Value.AsT0);
        Assert.Equal([id], JsonSerializer.Deserialize<Field>($$"""{"Value":["{{id}}"]}""", options)!.Value.AsT1);
        // A JSON null and a number both map to the string case: null stays null and 42 becomes
        // "42".
        Assert.Null(JsonSerializer.Deserialize<Field>("""{"Value":null}""", options)!.Value.AsT0);
        Assert.Equal("42", JsonSerializer.Deserialize<Field>("""{"Value":42}""", options)!.Value.AsT0);
        Assert.Equal($$"""{"Value":["{{id}}"]}""", JsonSerializer.Serialize(new Field(new List<Guid> { id }), options));
        Assert.Equal("""{"Value":"a"}""", JsonSerializer.Serialize(new Field("a"), options));

        // The trimming converter changes values only on read. Null passes through unchanged, and
        // writing keeps the surrounding spaces.
        var trimming = new JsonSerializerOptions { Converters = { new TrimStringConverter() } };
        Assert.Equal(new Booking("P1D"), JsonSerializer.Deserialize<Booking>("""{"Duration":"  P1D "}""", trimming));
        Assert.Equal(new Booking(null), JsonSerializer.Deserialize<Booking>("""{"Duration":null}""", trimming));
        Assert.Equal("""{"Duration":" x "}""", JsonSerializer.Serialize(new Booking(" x "), trimming));

        CustomizableValueDto Text(string value, string customized) => new() { IsCustomized = true, Value = value, CustomizedValue = customized };
        CustomizableValueDto Ids(params Guid[] ids) => new() { Value = ids.ToList(), CustomizedValue = new List<Guid>() };
        Assert.Equal(Text("a", "b"), Text("a", "b"));
        Assert.NotEqual(Text("a", "b"), Text("a", "c"));
        // The same Guids in a different order count as equal, and Distinct collapsing them to one
        // item shows that the hash codes agree with this equality.
        Assert.Equal(Ids(id, Guid.Empty), Ids(Guid.Empty, id));
        Assert.Single(new[] { Ids(id, Guid.Empty), Ids(Guid.Empty, id) }.Distinct());
        Assert.True(new CustomizableValueDto { Value = new List<Guid> { id } }.Equals(new CustomizableValueDto { Value = new List<Guid> { id } }));
        Assert.NotEqual(Ids(id), Ids(Guid.Empty));
        // A Guid-list value never equals a text value.
        Assert.False(Ids(id).Equals(Text("a", "b")));

        HttpResponseException[] exceptions = [new HttpBadRequestException(), new HttpUnauthorizedException(), new HttpForbiddenException(), new HttpNotFoundException(), new HttpUnprocessableEntityException()];
        Assert.Equal([400, 401, 403, 404, 422], exceptions.Select(e => (int)e.StatusCode));
        // Only the first four types are checked, by the last path segment of each Type URI.
        Assert.Equal(["rfc7231#section-6.5.1", "rfc7235#section-3.1", "rfc7231#section-6.5.3", "rfc7231#section-6.5.4"], exceptions.Take(4).Select(e => e.Type.Split('/')[^1]));
        Assert.Equal("You are not allowed to access this ressource.", exceptions[2].Title);
        // The two-argument constructor takes the message and then the title, and the status stays
        // 404.
        var titled = new HttpNotFoundException("missing", "Gone");
        Assert.Equal(("missing", "Gone", 404), (titled.Message, titled.Title, (int)titled.StatusCode));
    }
}
