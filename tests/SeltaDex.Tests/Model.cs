/*
 * Builds the Revit document that most tests start from. It is metric unless imperial switches
 * length display to feet and fractional inches. Its helpers convert metric sizes to the foot-based
 * values the document stores. Because the tests share the RevitUtil singleton, the app.config and
 * files on disk, the assembly attribute below turns off parallel test runs.
 */
using System.Linq;
using Autodesk.Revit.DB;
using SeltaDex.Models;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SeltaDex.Tests
{
    /// <summary>
    /// A small model on the Revit stand-in: walls with layers, a column, two windows, in phase
    /// "New Construction". Lengths are given in millimetres and areas in square metres.
    /// </summary>
    internal class Model
    {
        public readonly Document Doc;
        public readonly Phase Existing;
        public readonly Phase NewConstruction;
        public readonly Material Concrete;
        public readonly Material Insulation;
        public readonly Material Steel;
        public readonly Material Glass;
        public readonly WallType Exterior;
        public readonly Wall Wall1;
        public readonly Wall Wall2;
        public readonly FamilyInstance Column;

        public Model(string title = "Host", bool imperial = false)
        {
            Doc = new Document(title);
            if (imperial)
            {
                Doc.GetUnits().SetFormatOptions(UnitType.UT_Length, new FormatOptions(DisplayUnitType.DUT_FEET_FRACTIONAL_INCHES));
            }

            Existing = Doc.Add(new Phase("Existing"));
            NewConstruction = Doc.Add(new Phase("New Construction"));
            Concrete = Doc.Add(new Material("Concrete"));
            Insulation = Doc.Add(new Material("Insulation"));
            Steel = Doc.Add(new Material("Steel"));
            Glass = Doc.Add(new Material("Glass"));
            // Each Exterior wall has a 200 mm concrete layer and a 100 mm insulation layer. Wall1
            // is 10 m² and Wall2 is 5 m², so their concrete totals 3 m³.
            Exterior = Doc.Add(new WallType("Exterior", new CompoundStructureLayer(Mm(200), Concrete.Id), new CompoundStructureLayer(Mm(100), Insulation.Id)));
            Wall1 = Add(new Wall(Exterior, M2(10)));
            Wall2 = Add(new Wall(Exterior, M2(5)));
            var columnType = Doc.Add(new ElementType(BuiltInCategory.OST_StructuralColumns, "HEA 200"));
            columnType.AddParameter("Manufacturer", ParameterType.Text, "Acme");
            Column = Add(new FamilyInstance(BuiltInCategory.OST_StructuralColumns, columnType));
            // The column's steel is 2 m² and 0.05 m³; Manufacturer sits on its type and Length on
            // the instance.
            Column.SetMaterialQuantity(Steel.Id, M2(2), M3(0.05));
            Column.AddParameter("Length", ParameterType.Length, Mm(3000));
            var windowType = Doc.Add(new ElementType(BuiltInCategory.OST_Windows, "W1"));
            for (int i = 0; i < 2; i++)
            {
                Add(new FamilyInstance(BuiltInCategory.OST_Windows, windowType)).SetMaterialQuantity(Glass.Id, M2(1.5), M3(0.01));
            }
        }

        /// <summary>
        /// Lengths are stored in feet, at 304.8 mm to the foot, so Mm(200) ≈ 0.656.
        /// </summary>
        public static double Mm(double millimetres) => millimetres / 304.8;

        /// <summary>
        /// Divides by the square foot in square metres: M2(10) = 10 / 0.09290304 ≈ 107.64.
        /// </summary>
        public static double M2(double squareMetres) => squareMetres / (0.3048 * 0.3048);

        public static double M3(double cubicMetres) => cubicMetres / (0.3048 * 0.3048 * 0.3048);

        public static CategoryModel Category(BuiltInCategory category, Enumerations.Units unit)
        {
            // Finds the category in a fresh document's settings; First throws if no category has
            // that id.
            var revitCategory = new Document("categories").Settings.Categories.Cast<Category>().First(c => c.Id.IntegerValue == (int)category);
            return new CategoryModel(revitCategory, true, new CategoryDefaultSettings { DefaultUnit = unit }) { Include = true };
        }

        public T Add<T>(T element) where T : Element
        {
            // Only elements added through this method get New Construction as their created phase;
            // types, materials and phases added straight to Doc get none.
            element.CreatedPhaseId = NewConstruction.Id;
            return Doc.Add(element);
        }
    }
}
