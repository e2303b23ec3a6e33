// Stand-in for RESTCountries.NET, which no registry serves here: the countries come from Debian's
// iso-codes data, their names in every installed language from its gettext catalogues (read with NGettext).
using System.Text.Json;
using System.Text.Json.Serialization;
using NGettext;
using RESTCountries.NET.Models;

namespace RESTCountries.NET.Models
{
    public class Country
    {
        public string Cca2 { get; set; } = string.Empty;
        public string Cca3 { get; set; } = string.Empty;
        public Name Name { get; set; } = new();

        /// <summary>
        /// Keyed by three-letter (ISO 639-2/T) language code.
        /// </summary>
        public Dictionary<string, Translation> Translations { get; set; } = new();
    }

    public class Name
    {
        public string Common { get; set; } = string.Empty;
    }

    public class Translation
    {
        public string Common { get; set; } = string.Empty;
    }
}

namespace RESTCountries.NET.Services
{
    public static class RestCountriesService
    {
        private const string IsoCodesFolder = "/usr/share/iso-codes/json";
        private const string LocaleFolder = "/usr/share/locale";
        private const string Domain = "iso_3166-1";

        private static readonly Lazy<List<Country>> Countries = new(Load);

        public static IEnumerable<Country> GetAllCountries() => Countries.Value;

        private static List<Country> Load()
        {
            // The data come from the iso-codes files at the fixed paths above, so loading throws
            // where they are absent. Translations cover only languages whose catalogues are
            // installed, unlike RESTCountries.NET, which carries its own data.
            var entries = Read("iso_3166-1.json", "3166-1");
            var catalogs = GetLanguageCatalogs();

            return entries.Select(entry =>
            {
                var common = entry.CommonName ?? entry.Name;
                return new Country
                {
                    Cca2 = entry.Alpha2!,
                    Cca3 = entry.Alpha3,
                    Name = new Name { Common = common },
                    Translations = catalogs.ToDictionary(c => c.Key, c => new Translation { Common = c.Value.GetString(common) })
                };
            }).ToList();
        }

        /// <summary>
        /// One catalogue per installed language with a two-letter code, keyed by its three-letter code.
        /// </summary>
        private static Dictionary<string, ICatalog> GetLanguageCatalogs()
        {
            var catalogs = new Dictionary<string, ICatalog>();
            foreach (var language in Read("iso_639-2.json", "639-2").Where(l => l.Alpha2 is not null))
            {
                var path = Path.Combine(LocaleFolder, language.Alpha2!, "LC_MESSAGES", Domain + ".mo");
                if (!File.Exists(path))
                    continue;
                using var stream = File.OpenRead(path);
                catalogs[language.Alpha3] = new Catalog(stream);
            }
            return catalogs;
        }

        private static List<IsoEntry> Read(string file, string key)
        {
            using var stream = File.OpenRead(Path.Combine(IsoCodesFolder, file));
            return JsonSerializer.Deserialize<Dictionary<string, List<IsoEntry>>>(stream)![key];
        }

        private sealed class IsoEntry
        {
            [JsonPropertyName("alpha_2")] public string? Alpha2 { get; set; }
            [JsonPropertyName("alpha_3")] public string Alpha3 { get; set; } = string.Empty;
            [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
            [JsonPropertyName("common_name")] public string? CommonName { get; set; }
        }
    }
}
