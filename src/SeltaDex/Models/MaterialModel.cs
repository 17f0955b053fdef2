/*
 * Holds the state of one material through a calculation: its identity, category and Revit
 * document; the include and skip flags; the elements found for it; counts and thickness range;
 * summed quantities; and the mapping and cost values. The document is fixed at construction, and
 * every other value is settable.
 */
namespace SeltaDex.Models
{
    using System.Collections.Generic;

    using Autodesk.Revit.DB;

    using Units = SeltaDex.Enumerations.Units;

    /// <summary>
    /// One material of a category, with the elements that hold it, the quantities RevitUtil works
    /// out and the mapping that Save stores in the model.
    /// </summary>
    public class MaterialModel
    {
        public MaterialModel(Document document)
        {
            // Only the document comes in through the constructor, so a new model starts with Id 0,
            // a null Name and Category, and zeroed counts and quantities.
            this.Document = document;
        }

        public Document Document { get; }

        public int Id { get; set; }

        public string Name { get; set; }

        public CategoryModel Category { get; set; }

        public Units Unit { get; set; }

        /// <summary>
        /// Starts true, so a new material is included until it is cleared.
        /// </summary>
        public bool Include { get; set; } = true;

        public bool SkipAllZeroThicken { get; set; }

        /// <summary>
        /// Both element lists are get-only and start empty. Callers add to them rather than
        /// assigning new lists.
        /// </summary>
        public List<Element> Elements { get; } = new List<Element>();

        public List<Element> ElementsHasThickness { get; } = new List<Element>();

        public int Count { get; set; }

        public int CountAll { get; set; }

        public int CountWithValidThickness { get; set; }

        public bool HasValidThickness { get; set; }

        public double ThicknessMin { get; set; }

        public double ThicknessMax { get; set; }

        public double Area { get; set; }

        public double Volume { get; set; }

        public double CountQuantity { get; set; }

        public string ResourceId { get; set; }

        public string MappedMaterial { get; set; }

        public string EPDNumber { get; set; }

        public string SpecificationKey { get; set; }

        /// <summary>
        /// The nullable values stay null until they are set, which keeps "not given" apart from a
        /// real zero.
        /// </summary>
        public double? SpecificationValue { get; set; }

        public double? Solidity { get; set; }

        public double? UnitCost { get; set; }

        public double? AnnualMaintanceCost { get; set; }

        public double? ServiceLife { get; set; }
    }
}
