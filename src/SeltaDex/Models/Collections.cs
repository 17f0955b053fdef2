/*
 * Provides the small models the material, category and property views bind to, plus the shared
 * table of required properties and a progress value. PropertiesModel reads two sources when it is
 * built: the LoadedData singleton for the required names, then PropertiesSettingsManager for the
 * parameter names gathered so far. That makes its list a snapshot, so names added to the settings
 * manager afterwards do not appear in a PropertiesModel that already exists. ProgressModel raises
 * PropertyChanged from its setters, so a bound bar and label follow each assignment.
 */
namespace SeltaDex.Models
{
    using System.Collections.Generic;
    using System.Linq;

    using SeltaDex.Enumerations;
    using SeltaDex.Settings;

    public class MaterialsModel
    {
        /// <summary>
        /// Get-only, so callers fill this list with Add and never swap it for another instance.
        /// </summary>
        public List<MaterialModel> Materials { get; } = new List<MaterialModel>();
    }

    public class CategoriesModel
    {
        public List<CategoryModel> Categories { get; } = new List<CategoryModel>();
    }

    /// <summary>
    /// The required properties first, then every parameter name the material collection met.
    /// </summary>
    public class PropertiesModel
    {
        public PropertiesModel()
        {
            // Required entries get IsRequered true and leave ParameterType at its default. A
            // gathered name equal to a required display name is skipped, so that name shows up
            // once, as required. Gathered names cannot repeat because AddProperty keeps one entry
            // per name.
            this.Properties = LoadedData.Instance.RequeredParameters.Values
                .Select(name => new PropertyModel { Name = name, IsRequered = true })
                .Concat(PropertiesSettingsManager.Properties.Where(p => !LoadedData.Instance.RequeredParameters.ContainsValue(p.Name)))
                .ToList();
        }

        public List<PropertyModel> Properties { get; }
    }

    public class CategoryDefaultSettings
    {
        /// <summary>
        /// A category whose default unit is never set uses volume.
        /// </summary>
        public Units DefaultUnit { get; set; } = Units.volume;
    }

    public class PhaseModel
    {
        public PhaseModel(string name, int id)
        {
            this.Name = name;
            this.Id = id;
        }

        public string Name { get; }

        public int Id { get; }
    }

    /// <summary>
    /// A special rule that a material's additional specification can name.
    /// </summary>
    public class AdditionalRule
    {
        public string Name { get; set; }

        public string Unit { get; set; }

        public double? Min { get; set; }

        public double? Max { get; set; }

        /// <summary>
        /// The rule takes a value (SpecificationValue).
        /// </summary>
        public bool IsValueEnabled { get; set; }

        public Units RequiredQuantityType { get; set; }
    }

    /// <summary>
    /// Each required property with its display name.
    /// </summary>
    public class LoadedData
    {
        /// <summary>
        /// One shared instance, created with the class, so every PropertiesModel reads the same
        /// required-name table.
        /// </summary>
        public static LoadedData Instance { get; } = new LoadedData();

        /// <summary>
        /// The keys are Area and Thickness. The values come from EnumHelper.GetName, and
        /// PropertiesModel compares gathered parameter names against these values, not against the
        /// enum keys.
        /// </summary>
        public Dictionary<RequeredProperties, string> RequeredParameters { get; } = new Dictionary<RequeredProperties, string>
        {
            { RequeredProperties.Area, EnumHelper.GetName(RequeredProperties.Area) },
            { RequeredProperties.Thickness, EnumHelper.GetName(RequeredProperties.Thickness) },
        };
    }

    public class ProgressModel : System.ComponentModel.INotifyPropertyChanged
    {
        private int value;
        private string labelText;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public int Value
        {
            get => this.value;
            set
            {
                // The event fires on every assignment, even one that leaves the value unchanged.
                this.value = value;
                this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(this.Value)));
            }
        }

        public string LabelText
        {
            get => this.labelText;
            set
            {
                this.labelText = value;
                this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(this.LabelText)));
            }
        }
    }
}
