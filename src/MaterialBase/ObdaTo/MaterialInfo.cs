/*
 * Holds the data ExcelExport.FillSheet writes for one row: a material's class, quantities,
 * thicknesses, area, volume, cost, lifetime and extra named properties. The copy constructor
 * copies another instance through AssignTo, the only place besides the first constructor that sets
 * MaterialId and CategorylId. ExtraInfo exposes an internal dictionary without a setter, and a
 * copy gets its own dictionary holding the same pairs. MaterialInfos is a separate record of
 * public fields with no behavior.
 */
using System.Collections.Generic;
using MaterialBase;

namespace ObdaTo
{
    public class MaterialInfo
    {
        /// <summary>
        /// Created with each instance and filled in place through ExtraInfo. FillSheet matches its
        /// keys exactly against the additional property names as passed.
        /// </summary>
        private readonly Dictionary<string, string> extraInfo = new Dictionary<string, string>();

        private string className;
        private string material;
        private double quantity;
        private string unit;
        private double thikness;
        private double thiknessIn;
        private bool composite;
        private bool structural;
        private double area;
        private double volume;
        private string comment;

        /// <summary>
        /// Sets the two ids. Their setters are private, so outside this class they are fixed for
        /// the life of the instance.
        /// </summary>
        public MaterialInfo(int materiaId, int categoryId)
        {
            MaterialId = materiaId;
            CategorylId = categoryId;
        }

        /// <summary>
        /// A null baseMaterial leaves every value at its default, including ids of 0 and an empty
        /// ExtraInfo.
        /// </summary>
        public MaterialInfo(MaterialInfo baseMaterial)
        {
            if (baseMaterial != null)
            {
                baseMaterial.AssignTo(this);
            }
        }

        public string Class
        {
            get { return className; }
            set { className = value; }
        }

        public string Material
        {
            get { return material; }
            set { material = value; }
        }

        public double Quantity
        {
            get { return quantity; }
            set { quantity = value; }
        }

        public string Unit
        {
            get { return unit; }
            set { unit = value; }
        }

        public double Thikness
        {
            get { return thikness; }
            set { thikness = value; }
        }

        public double ThiknessIn
        {
            get { return thiknessIn; }
            set { thiknessIn = value; }
        }

        public bool Structural
        {
            get { return structural; }
            set { structural = value; }
        }

        public double Area
        {
            get { return area; }
            set { area = value; }
        }

        public double Volume
        {
            get { return volume; }
            set { volume = value; }
        }

        public string Comment
        {
            get { return comment; }
            set { comment = value; }
        }

        public UnitTypes UnitType { get; set; }

        public Dictionary<string, string> ExtraInfo
        {
            get { return extraInfo; }
        }

        public string Category { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Null cost and service life values leave their cells blank in the export.
        /// </summary>
        public double? UnitCost { get; set; }
        public double? AnnualMaintanceCost { get; set; }
        public double? ServiceLife { get; set; }
        public string Warning { get; set; }
        public string ResourceId { get; set; }
        /// <summary>
        /// Percentage of solid material. When set, FillSheet scales volume by Solidity / 100, and
        /// quantity too when the unit is M3.
        /// </summary>
        public double? Solidity { get; set; }
        public string SpecificationKey { get; set; }
        public double? SpecificationValue { get; set; }
        public int MaterialId { get; private set; }
        public int CategorylId { get; private set; }
        public bool IsValidThickness { get; set; }

        /// <summary>
        /// Copies every backing field and property of this instance into clone, including
        /// composite, which has no public accessor. ExtraInfo pairs are added one by one, so the
        /// copy's dictionary is a separate object. Add cannot hit a duplicate key here, because
        /// clone's dictionary is new and empty when the copy constructor calls this.
        /// </summary>
        private void AssignTo(MaterialInfo clone)
        {
            clone.area = area;
            clone.Category = Category;
            clone.Name = Name;
            clone.className = className;
            clone.comment = comment;
            clone.composite = composite;
            clone.material = material;
            clone.quantity = quantity;
            clone.structural = structural;
            clone.thikness = thikness;
            clone.thiknessIn = thiknessIn;
            clone.unit = unit;
            clone.UnitType = UnitType;
            clone.AnnualMaintanceCost = AnnualMaintanceCost;
            clone.UnitCost = UnitCost;
            clone.ServiceLife = ServiceLife;
            clone.ResourceId = ResourceId;
            clone.Volume = Volume;
            clone.Solidity = Solidity;
            clone.SpecificationKey = SpecificationKey;
            clone.SpecificationValue = SpecificationValue;
            clone.MaterialId = MaterialId;
            clone.CategorylId = CategorylId;
            clone.Warning = Warning;
            clone.IsValidThickness = IsValidThickness;

            foreach (var pair in extraInfo)
            {
                clone.extraInfo.Add(pair.Key, pair.Value);
            }
        }
    }

    /// <summary>
    /// Plain record of element and material fields with no behavior. isStructural is stored as
    /// text, not as bool.
    /// </summary>
    public class MaterialInfos
    {
        public string elementName;
        public string elementtype;
        public string elementUuid;
        public string elementCategory;
        public string materialName;
        public string materialType;
        public string materialUuid;
        public double materialVolume;
        public string elementRevitCategory;
        public string isStructural;
    }
}
