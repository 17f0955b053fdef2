/*
 * Declares a search source that is first updated with a data domain, a material, one or several
 * countries and a type, then queried for results by address and unit. The lookups for materials,
 * countries and types each take a data domain.
 */
namespace SeltaDex
{
    using System.Collections.Generic;

    using SeltaDex.Enumerations;

    public interface ISearchProvider
    {
        void Update(string dataProperties, string material, string country, string type);

        void Update(string dataProperties, string material, List<string> countries, string type);

        IEnumerable<SearchResult> GetAll();

        IEnumerable<SearchResult> Search(string address, Enumerations.Units unit);

        Dictionary<string, string> GetDataProperties();

        Dictionary<string, string> GetMaterials(string dataDomain);

        Dictionary<string, string> GetCountries(string dataDomain);

        Dictionary<string, string> GetTypes(string dataDomain);

        bool IsAllowed(string[] allowedUnits, Units unit);
    }
}
