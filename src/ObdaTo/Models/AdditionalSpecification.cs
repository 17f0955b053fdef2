/*
 * Data shapes for JSON read through Newtonsoft.Json attributes: special rules with their
 * additional specifications and per-method mappings, a parameter description, and a material
 * resource catalogue with its lookup tables.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

using MaterialsEnumType = SeltaDex.Enumerations.Units;

namespace ObdaTo.Models
{
    /// <summary>
    /// The JSON nests a "specialRule" object that in turn holds the "additionalSpecifications"
    /// array.
    /// </summary>
    internal class SpecialRule
    {
        [Newtonsoft.Json.JsonProperty(PropertyName = "specialRule")]
        public AdditionalSpecifications AdditionalSpecifications { get; set; }
    }

    internal class AdditionalSpecifications
    {
        [Newtonsoft.Json.JsonProperty(PropertyName = "additionalSpecifications")]
        public AdditionalSpecification[] Specifications { get; set; }
    }

    /// <summary>
    /// One mapping part per method key, LCA, CML and TRACI; any key absent from the JSON leaves its
    /// property null.
    /// </summary>
    internal class MappingByDataProperty
    {
        [Newtonsoft.Json.JsonProperty(PropertyName = "LCA")]
        public MappingByDataPropertyPart LCA { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "CML")]
        public MappingByDataPropertyPart CML { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "TRACI")]
        public MappingByDataPropertyPart TRACI { get; set; }

    }

    /// <summary>
    /// Pairs a resource id with a profile id, both kept as strings.
    /// </summary>
    internal class MappingByDataPropertyPart
    {
        [Newtonsoft.Json.JsonProperty(PropertyName = "resourceId")]
        public string ResourceId { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "profileId")]
        public string ProfileId { get; set; }
    }

    internal class AdditionalSpecification
    {
        [Newtonsoft.Json.JsonProperty(PropertyName = "type")]
        public string Type { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "requiredQuantityType")]
        public string RequiredQuantityType { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "mappingByDataproperty")]
        public MappingByDataProperty MappingByDataProperty { get; set; }

        /// <summary>
        /// Required.Default lets the key be missing or null, so Max and Min stay null when no bound
        /// is given.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "max", Required = Newtonsoft.Json.Required.Default)]
        public double? Max { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "min", Required = Newtonsoft.Json.Required.Default)]
        public double? Min { get; set; }

        /// <summary>
        /// The unit is kept as free text, not as an enum.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "unit", Required = Newtonsoft.Json.Required.Default)]
        public string Unit { get; set; }
    }

    /// <summary>
    /// Has no JSON attributes, so any serialization uses the member names as they are;
    /// ParameterType is Revit's enum.
    /// </summary>
    internal class ParameterDescripion
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public System.Guid Guid { get; set; }
        public ParameterType ParameterType { get; set; }
        public bool Visible { get; set; }
        public bool UserModifiable { get; set; }
    }

    internal class MaterialDescription
    {
        /// <summary>
        /// The JSON key "_id" maps to ResourceId.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "_id")]
        public string ResourceId { get; set; }

        /// <summary>
        /// Required.AllowNull means the key must be present but may be null; a missing key makes
        /// deserialization throw.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "dataProperties", Required = Newtonsoft.Json.Required.AllowNull)]
        public string[] DataProperties { get; set; }

        /// <summary>
        /// Optional, unlike DataProperties: the key may be missing.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "allowedUnits", Required = Newtonsoft.Json.Required.Default)]
        public string[] AllowUnits { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "staticFullName")]
        public string FullName { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "resourceSubType", Required = Newtonsoft.Json.Required.Default)]
        public string ResourceSubType { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "area", Required = Newtonsoft.Json.Required.Default)]
        public string Area { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "environmentDataSourceType", Required = Newtonsoft.Json.Required.Default)]
        public string DataSourceType { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "epdProgram", Required = Newtonsoft.Json.Required.Default)]
        public string EpdProgram { get; set; }
    }

    /// <summary>
    /// Every table here uses Required.AllowNull, so each key must appear in the JSON, even if its
    /// value is null.
    /// </summary>
    internal class MaterialsDescription
    {
        [Newtonsoft.Json.JsonProperty(PropertyName = "resources", Required = Newtonsoft.Json.Required.AllowNull)]
        public List<MaterialDescription> Materials { get; set; }

        /// <summary>
        /// These lookup tables map string keys to string values, as read from the JSON objects.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "resourceSubTypes", Required = Newtonsoft.Json.Required.AllowNull)]
        public Dictionary<string, string> ResourceSubTypes { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "countries", Required = Newtonsoft.Json.Required.AllowNull)]
        public Dictionary<string, string> Countries { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "environmentDataSourceTypes", Required = Newtonsoft.Json.Required.AllowNull)]
        public Dictionary<string, string> DataSourceTypes { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "exportedDataDomains", Required = Newtonsoft.Json.Required.AllowNull)]
        public Dictionary<string, string> DataDomains { get; set; }
    }
}
