namespace ObdaTo
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    using Newtonsoft.Json;

    using ObdaTo.Models;

    using SeltaDex;
    using SeltaDex.Enumerations;

    /// <summary>
    /// Searches the material database: the downloaded resource dump, or else the default one
    /// beside the add-in. A filter left null or empty lets every resource through.
    /// </summary>
    internal class SearchProvider : ISearchProvider
    {
        private string dataProperties;
        private string material;
        private List<string> countries;
        private string type;

        /// <summary>
        /// The database now in use, read at each call: a sign-in may have downloaded it since.
        /// </summary>
        private MaterialsDescription Description
        {
            get
            {
                var path = File.Exists(Constants.FILE_PATH_RESOURCE_DUMP) ? Constants.FILE_PATH_RESOURCE_DUMP : Constants.FILE_PATH_DEFAULT_RESOURCE_DUMP;
                return JsonConvert.DeserializeObject<MaterialsDescription>(File.ReadAllText(path));
            }
        }

        public void Update(string dataProperties, string material, string country, string type)
        {
            this.Update(dataProperties, material, string.IsNullOrEmpty(country) ? null : new List<string> { country }, type);
        }

        public void Update(string dataProperties, string material, List<string> countries, string type)
        {
            this.dataProperties = dataProperties;
            this.material = material;
            this.countries = countries;
            this.type = type;
        }

        public IEnumerable<SearchResult> GetAll()
        {
            return this.Filtered().Select(ToResult).ToList();
        }

        /// <summary>
        /// The filtered resources whose name holds the address, ignoring case, and that allow the unit.
        /// </summary>
        public IEnumerable<SearchResult> Search(string address, Units unit)
        {
            return this.Filtered()
                .Where(m => this.IsAllowed(m.AllowUnits, unit) && (m.FullName ?? string.Empty).IndexOf(address ?? string.Empty, StringComparison.OrdinalIgnoreCase) >= 0)
                .Select(ToResult)
                .ToList();
        }

        public Dictionary<string, string> GetDataProperties()
        {
            return this.Description.DataDomains ?? new Dictionary<string, string>();
        }

        public Dictionary<string, string> GetMaterials(string dataDomain)
        {
            return this.Used(this.Description.ResourceSubTypes, dataDomain, m => m.ResourceSubType);
        }

        public Dictionary<string, string> GetCountries(string dataDomain)
        {
            return this.Used(this.Description.Countries, dataDomain, m => m.Area);
        }

        public Dictionary<string, string> GetTypes(string dataDomain)
        {
            return this.Used(this.Description.DataSourceTypes, dataDomain, m => m.DataSourceType);
        }

        /// <summary>
        /// A count is allowed as "unit", an area as "m2" and a volume as "m3", ignoring case; a
        /// skipped unit never is.
        /// </summary>
        public bool IsAllowed(string[] allowedUnits, Units unit)
        {
            string name = unit == Units.count ? "unit" : unit == Units.area ? "m2" : unit == Units.volume ? "m3" : null;
            return name != null && allowedUnits != null && allowedUnits.Any(u => string.Equals(u, name, StringComparison.OrdinalIgnoreCase));
        }

        private static SearchResult ToResult(MaterialDescription material)
        {
            return new SearchResult { ResourceId = material.ResourceId, Name = material.FullName };
        }

        private IEnumerable<MaterialDescription> Resources(string dataDomain)
        {
            return (this.Description.Materials ?? new List<MaterialDescription>())
                .Where(m => string.IsNullOrEmpty(dataDomain) || (m.DataProperties != null && m.DataProperties.Contains(dataDomain)));
        }

        private IEnumerable<MaterialDescription> Filtered()
        {
            return this.Resources(this.dataProperties)
                .Where(m => string.IsNullOrEmpty(this.material) || m.ResourceSubType == this.material)
                .Where(m => this.countries == null || !this.countries.Any() || this.countries.Contains(m.Area))
                .Where(m => string.IsNullOrEmpty(this.type) || m.DataSourceType == this.type);
        }

        /// <summary>
        /// The entries of a list that some resource of the data domain uses.
        /// </summary>
        private Dictionary<string, string> Used(Dictionary<string, string> values, string dataDomain, Func<MaterialDescription, string> key)
        {
            var used = this.Resources(dataDomain).Select(key).ToList();
            return (values ?? new Dictionary<string, string>()).Where(v => used.Contains(v.Key)).ToDictionary(v => v.Key, v => v.Value);
        }
    }
}
