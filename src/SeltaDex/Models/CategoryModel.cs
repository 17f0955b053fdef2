/*
 * Wraps a Revit category with the user's choices: whether it is included and which unit applies.
 * Each of these setters raises its own change event. The unit starts from the default settings
 * passed to the constructor, overriding the field's volume initializer.
 */
namespace SeltaDex.Models
{
    using System;

    using Autodesk.Revit.DB;

    using SeltaDex.Enumerations;

    using Units = SeltaDex.Enumerations.Units;

    public class CategoryModel
    {
        private readonly Category category;
        private bool include;
        private Units unit = Units.volume;

        public CategoryModel(Category category, bool isPresented, CategoryDefaultSettings defaultSettings)
        {
            this.category = category;
            this.IsPresented = isPresented;
            this.CategoryDefaultSettings = defaultSettings;
            // defaultSettings must not be null, because its DefaultUnit is read here.
            this.unit = defaultSettings.DefaultUnit;
        }

        public event EventHandler IsIncludedChanged;

        public event EventHandler UnitChanged;

        public CategoryDefaultSettings CategoryDefaultSettings { get; }


        public string Id { get => this.category.Id.ToString(); }

        /// <summary>
        /// Casts the category's integer id to BuiltInCategory; an id with no named counterpart
        /// still casts, giving an unnamed enum value.
        /// </summary>
        public BuiltInCategory BuiltInCategory => (BuiltInCategory)category.Id.IntegerValue;

        public string Name { get => this.category.Name; }

        public bool Include
        {
            get => this.include;

            set
            {
                this.include = value;
                // Raised on every assignment, even when the new value equals the old one.
                IsIncludedChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public Units Unit
        {
            get => this.unit;

            set
            {
                this.unit = value;
                UnitChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool IsPresented { get; set; }
    }
}
