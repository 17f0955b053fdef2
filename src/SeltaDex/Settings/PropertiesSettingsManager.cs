namespace SeltaDex.Settings
{
    using System.Collections.Generic;
    using System.Linq;

    using SeltaDex.Models;

    /// <summary>
    /// Gathers the parameter names met while collecting materials, each once with the first type
    /// it was met as, for the properties the user can include.
    /// </summary>
    public static class PropertiesSettingsManager
    {
        private static readonly List<PropertyModel> properties = new List<PropertyModel>();

        public static IEnumerable<PropertyModel> Properties => properties;

        public static void AddProperty(string name, ParameterTypes type)
        {
            if (!properties.Any(p => p.Name == name))
            {
                properties.Add(new PropertyModel { Name = name, ParameterType = type });
            }
        }
    }
}
