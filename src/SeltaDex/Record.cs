using System.Collections.Generic;
using System.Linq;

namespace SeltaDex
{
    /// <summary>
    /// One row of the results grid. Link and Label name the resource the material was calculated
    /// with; both are empty for a material that was not calculated.
    /// </summary>
    public class Record
    {
        public Record(string link, string label, int materialId, int builtInCategory, bool isCalculated, bool hasValidThickness, IEnumerable<Property> properties = null)
        {
            this.Link = link;
            this.Label = label;
            this.MaterialId = materialId;
            this.BuiltInCategory = builtInCategory;
            this.IsCalculated = isCalculated;
            this.HasValidThickness = hasValidThickness;
            this.Properties = properties?.ToList() ?? new List<Property>();
        }

        public string Link { get; }

        public string Label { get; }

        public int MaterialId { get; }

        public int BuiltInCategory { get; }

        public bool IsCalculated { get; }

        public bool HasValidThickness { get; }

        public List<Property> Properties { get; }

        /// <summary>
        /// A subtotal row added by grouping.
        /// </summary>
        public bool IsSummary { get; set; }

        /// <summary>
        /// False while the row is hidden by the hide-not-calculated filter.
        /// </summary>
        public bool IsDisplay { get; set; } = true;
    }

    /// <summary>
    /// One cell of a record. ValueAsDouble keeps the number apart from Value, so a subtotal can go on
    /// adding after its Value became formatted text.
    /// </summary>
    public class Property
    {
        public Property(string name, object value)
        {
            this.Name = name;
            this.Value = value;
            this.UseInSummary = value is double || value is int;
            if (this.UseInSummary)
            {
                this.ValueAsDouble = System.Convert.ToDouble(value);
            }
        }

        public string Name { get; }

        public object Value { get; set; }

        public double ValueAsDouble { get; set; }

        /// <summary>
        /// The value is a number.
        /// </summary>
        public bool UseInSummary { get; }

        public bool IsSummary { get; set; }
    }

    /// <summary>
    /// A property shown as a link.
    /// </summary>
    public class PropertyLink : Property
    {
        public PropertyLink(string name, object value)
            : base(name, value)
        {
        }
    }
}
