/*
 * Tests the RevitUtil singleton and its helpers on Model documents. Covered are grouping materials
 * into models per category, reading mappings saved as parameters, and computing areas, volumes and
 * thicknesses. Also covered are walking linked documents, listing phases, loading special rules
 * and isolating elements in a view. RevitUtil.Instance is shared by every test, so each calls
 * Clear before it gathers documents or materials. Some results flow on into ExcelExport and are
 * read back with the ExcelExportTests helpers.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MaterialBase;
using ObdaTo;
using ObdaTo.Helpers;
using ObdaTo.Models;
using SeltaDex.Settings;
using SeltaDex.ViewModels;
using Xunit;
using Units = SeltaDex.Enumerations.Units;

namespace SeltaDex.Tests
{
    public class RevitTests
    {
        /// <summary>
        /// Passed as the phase to every CollectMaterials call here; every element added through
        /// Model.Add is in New Construction.
        /// </summary>
        private static readonly ElementId AllPhases = ElementId.InvalidElementId;

        /// <summary>
        /// Clears first, gathers the host and its linked documents, then collects the category with
        /// unit as the default quantity unit.
        /// </summary>
        private static ICollection<Models.MaterialModel> Collect(Model model, BuiltInCategory category, Units unit)
        {
            RevitUtil.Instance.Clear();
            return RevitUtil.Instance.CollectMaterials(model.Doc, RevitUtil.Instance.GetDocuments(model.Doc), Model.Category(category, unit), AllPhases);
        }

        [Fact]
        public void CollectMaterials_GivesAModelAMaterialAndSplitsOnThickness()
        {
            var model = new Model();
            var interior = model.Doc.Add(new WallType("Interior", new CompoundStructureLayer(Model.Mm(100), model.Concrete.Id)));
            var interiorWall = model.Add(new Wall(interior, Model.M2(4)));
            // A zero-thickness layer, to show how a layer with no thickness is grouped.
            var hollow = model.Doc.Add(new WallType("Hollow", new CompoundStructureLayer(0, model.Concrete.Id)));
            var hollowWall = model.Add(new Wall(hollow, Model.M2(3)));

            var materials = Collect(model, BuiltInCategory.OST_Walls, Units.volume).ToList();

            // Concrete at 200 mm and at 100 mm falls into one model. Only the zero-thickness
            // concrete of the hollow wall splits off, after the insulation.
            Assert.Equal(new[] { "Concrete", "Insulation", "Concrete" }, materials.Select(m => m.Name));
            Assert.Equal(new Element[] { model.Wall1, model.Wall2, interiorWall }, materials[0].Elements);
            // Count counts elements: Wall1, Wall2 and the interior wall, all with a nonzero layer.
            Assert.Equal(new object[] { 3, 3, true }, new object[] { materials[0].Count, materials[0].CountWithValidThickness, materials[0].HasValidThickness });
            Assert.Equal(new object[] { 1, 0, false, hollowWall }, new object[] { materials[2].Count, materials[2].CountWithValidThickness, materials[2].HasValidThickness, materials[2].Elements.Single() });
            Assert.All(materials, m => Assert.Equal(Units.volume, m.Unit));
            Assert.Contains(PropertiesSettingsManager.Properties, p => p.Name == "Area" && p.ParameterType == ParameterTypes.Element);

            // Collected only for its effect on the property list: columns add their type parameter
            // Manufacturer and their instance parameter Length.
            Collect(model, BuiltInCategory.OST_StructuralColumns, Units.volume);
            Assert.Contains(PropertiesSettingsManager.Properties, p => p.Name == "Manufacturer" && p.ParameterType == ParameterTypes.ElementType);
            Assert.Contains(PropertiesSettingsManager.Properties, p => p.Name == "Length" && p.ParameterType == ParameterTypes.Element);
        }

        [Fact]
        public void SavedMappingsAreReadBackByCollectMaterials()
        {
            var model = new Model();
            var interior = model.Doc.Add(new WallType("Interior", new CompoundStructureLayer(Model.Mm(100), model.Concrete.Id)));
            var interiorWall = model.Add(new Wall(interior, Model.M2(4)));
            // Reads the private parametersCompound dictionary by reflection, to get the shared
            // parameter descriptions by name.
            var parameters = (Dictionary<string, ParameterDescripion>)typeof(RevitUtil).GetField("parametersCompound", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(RevitUtil.Instance);
            // A parameter of the user's own that shares a name with a shared one.
            model.Exterior.AddParameter("Mapping", ParameterType.Text, "by hand");
            // The shared parameters are bound to every category in the document, walls included.
            var categories = model.Doc.Application.Create.NewCategorySet();
            foreach (Category category in model.Doc.Settings.Categories)
            {
                categories.Insert(category);
            }

            ParametersUtils.AddSharedProjectParameters(model.Doc, parameters.Values, categories);
            using (var transaction = new Transaction(model.Doc, "Set parameter"))
            {
                transaction.Start();
                // Values are written on the Exterior type inside a transaction, each call adding a
                // material:value line to its parameter.
                ParametersUtils.AddParameterMultiLineValue(model.Doc, model.Exterior.Id, parameters["OCLID"], "Concrete", "concrete_c30_37", true);
                ParametersUtils.AddParameterMultiLineValue(model.Doc, model.Exterior.Id, parameters["OCLID"], "Insulation", "mineral_wool");
                ParametersUtils.AddParameterMultiLineValue(model.Doc, model.Exterior.Id, parameters["Mapping"], "Concrete", "Ready-mix concrete C30/37", true);
                ParametersUtils.AddParameterMultiLineValue(model.Doc, model.Exterior.Id, parameters["Unit"], "Concrete", ((byte)Units.area).ToString(), true);
                transaction.Commit();
            }

            // Wall1 reads the value set on its type, with the lines joined by CRLF in the order
            // they were written.
            Assert.Equal("Concrete:concrete_c30_37\r\nInsulation:mineral_wool", ParametersUtils.GetParameterValue(model.Wall1, parameters["OCLID"], false));
            var materials = Collect(model, BuiltInCategory.OST_Walls, Units.volume).ToList();
            var mapped = materials.Single(m => m.Name == "Concrete" && m.ResourceId == "concrete_c30_37");
            // Wall1 and Wall2 share the mapped concrete, taking its mapped name and the area unit
            // saved as the enum's number in text.
            Assert.Equal(new object[] { "Ready-mix concrete C30/37", Units.area, 2 }, new object[] { mapped.MappedMaterial, mapped.Unit, mapped.Count });
            Assert.Equal("mineral_wool", materials.Single(m => m.Name == "Insulation").ResourceId);
            // The interior wall's concrete has no saved mapping, so it forms its own model with an
            // empty ResourceId and the collection's volume unit.
            var unmapped = materials.Single(m => m.Name == "Concrete" && m.ResourceId == string.Empty);
            Assert.Equal(new object[] { interiorWall, Units.volume }, new object[] { unmapped.Elements.Single(), unmapped.Unit });
        }

        /// <summary>
        /// 200 mm reads as 200 in a metric model and as 7.9 in an imperial one, since 200 / 25.4 =
        /// 7.874 is shown rounded to 7.9.
        /// </summary>
        [Theory]
        [InlineData(false, 200.0)]
        [InlineData(true, 7.9)]
        public void ProcessMaterial_ShowsThicknessInProjectUnitsAndExportsBoth(bool imperial, double shown)
        {
            var model = new Model(imperial: imperial);
            var concrete = Collect(model, BuiltInCategory.OST_Walls, Units.volume).First();

            RevitUtil.Instance.ProcessMaterial(concrete, model.Doc, true);

            Assert.Equal(new[] { shown, shown }, new[] { concrete.ThicknessMin, concrete.ThicknessMax });
            // Area and Volume are metric either way: 10 + 5 = 15 m², and 10 × 0.2 + 5 × 0.2 = 3
            // m³.
            Assert.Equal(15, concrete.Area, 6);
            Assert.Equal(3, concrete.Volume, 6);
            var unitType = SeltaDex.Utilities.UnitUtils.GetThicknessUnitType(model.Doc);
            // Rows for Wall1 alone, built with the thickness unit type that the document's units
            // give.
            var infos = MaterialUtils.GetMaterialInformation(model.Concrete, model.Wall1, null, concrete, unitType).ToList();
            Assert.Equal("success", new ExcelExport().FillSheet("thickness", infos, "2020", new string[0], unitType));
            var row = ExcelExportTests.ReadSheet(ExcelExportTests.SheetPath("2020", "thickness")).Single();
            // The exported row is the same for both unit systems: 7.9 under THICKNESS_IN, 200
            // under THICKNESS_MM, area 10 and quantity 10 × 0.2 = 2 m³.
            Assert.Equal(new object[] { "Wall", "Concrete", "M3", 7.9, 200.0, 10.0, 2.0 }, new object[] { row["CLASS"].StringCellValue, row["MATERIAL"].StringCellValue, row["QTY_TYPE"].StringCellValue, row["THICKNESS_IN"].NumericCellValue, row["THICKNESS_MM"].NumericCellValue, System.Math.Round(row["AREA_M2"].NumericCellValue, 6), System.Math.Round(row["QUANTITY"].NumericCellValue, 6) });
        }

        [Fact]
        public void ProcessMaterial_FoldsCountedMaterialsAndHasThicknessFindsEmptyLayers()
        {
            var model = new Model();
            var glass = Collect(model, BuiltInCategory.OST_Windows, Units.count).Single();

            RevitUtil.Instance.ProcessMaterial(glass, model.Doc, false);

            // Both windows fold into one counted glass model: Count and CountQuantity are 2, area
            // is 2 × 1.5 = 3 m² and thickness is 0.
            Assert.Equal(new object[] { 2, 2.0, 0.0 }, new object[] { glass.Count, glass.CountQuantity, glass.ThicknessMin });
            Assert.Equal(3, glass.Area, 6);
            Assert.True(RevitUtil.Instance.HasThickness(glass, model.Doc));
            var concrete = Collect(model, BuiltInCategory.OST_Walls, Units.volume).First();
            Assert.True(RevitUtil.Instance.HasThickness(concrete, model.Doc));
            // Adds a wall whose only concrete layer is 0 thick; after Clear, the same concrete
            // model reports no thickness.
            model.Add(new Wall(model.Doc.Add(new WallType("Hollow", new CompoundStructureLayer(0, model.Concrete.Id))), Model.M2(3)));
            RevitUtil.Instance.Clear();
            Assert.False(RevitUtil.Instance.HasThickness(concrete, model.Doc));

            // A layer after an empty one of the same material takes none of its warning.
            var sandwich = model.Add(new Wall(model.Doc.Add(new WallType("Sandwich", new CompoundStructureLayer(0, model.Concrete.Id), new CompoundStructureLayer(Model.Mm(100), model.Concrete.Id))), Model.M2(3)));
            // UnitTypes.MM gives the two layer thicknesses in millimetres, 0 and 100.
            var layers = MaterialUtils.GetMaterialInformation(model.Concrete, sandwich, null, concrete, UnitTypes.MM).ToList();
            Assert.Equal(new[] { ObdaTo.Properties.Resources.warningZeroThickness, null }, layers.Select(l => l.Warning));
            Assert.Equal(new[] { 0.0, 100.0 }, layers.Select(l => l.Thikness));

            // A counted material with no volume stays counted.
            model.Add(new FamilyInstance(BuiltInCategory.OST_Windows, model.Doc.Add(new ElementType(BuiltInCategory.OST_Windows, "Film")))).SetMaterialQuantity(model.Glass.Id, Model.M2(1.5), 0);
            // The film window has glass area but no volume, so Collect now returns two glass
            // models and this one has no valid thickness.
            var film = Collect(model, BuiltInCategory.OST_Windows, Units.count).Single(m => !m.HasValidThickness);
            RevitUtil.Instance.ProcessMaterial(film, model.Doc, false);
            Assert.Equal(new object[] { Units.count, 1.0 }, new object[] { film.Unit, film.CountQuantity });
        }

        [Fact]
        public void CollectMaterials_TakesALinkedElementsMaterialFromItsOwnModel()
        {
            var host = new Model();
            var masonry = new Document("Masonry");
            masonry.Add(new Phase("Existing"));
            masonry.Add(new Phase("New Construction"));
            var brick = masonry.Add(new Material("Brick"));
            // Brick has the same id as the host's Concrete, so the name Brick in the result shows
            // that a linked element's material is looked up in its own document.
            Assert.Equal(host.Concrete.Id, brick.Id);
            masonry.Add(new Wall(masonry.Add(new WallType("Brick wall", new CompoundStructureLayer(Model.Mm(120), brick.Id))), Model.M2(6)));
            host.Doc.Add(new RevitLinkInstance(host.Doc.Add(new RevitLinkType("Masonry.rvt", masonry))));
            RevitUtil.Instance.Clear();
            var tree = new TreeViewVewModel(RevitUtil.Instance.GetDocuments(host.Doc));
            // Checking the root and applying marks the loaded link for collection.
            tree.Root.IsChecked = true;
            tree.Apply();

            var materials = RevitUtil.Instance.CollectMaterials(host.Doc, RevitUtil.Instance.GetDocuments(host.Doc), Model.Category(BuiltInCategory.OST_Walls, Units.volume), AllPhases).ToList();

            Assert.Equal(new[] { "Concrete", "Insulation", "Brick" }, materials.Select(m => m.Name));
            // The host's two walls carry Concrete and Insulation; the single masonry wall carries
            // Brick.
            Assert.Equal(new[] { 2, 2, 1 }, materials.Select(m => m.Elements.Count));
            RevitUtil.Instance.ProcessMaterial(materials[2], host.Doc, false);
            // The brick layer's 120 mm.
            Assert.Equal(120, materials[2].ThicknessMax, 6);
        }

        [Fact]
        public void LinkedModels_OnlyCheckedLoadedLinksGiveElements()
        {
            var host = new Model();
            var structure = new Model("Structure");
            var rebar = new Model("Rebar");
            var landscape = new Model("Landscape");
            var structureType = host.Doc.Add(new RevitLinkType("Structure.rvt", structure.Doc));
            // Rebar is linked inside Structure, so it appears under Structure's node and not as a
            // top-level link.
            var rebarType = host.Doc.Add(new RevitLinkType("Rebar.rvt", rebar.Doc, structureType));
            // A link type with no document reports IsLoaded false.
            var siteType = host.Doc.Add(new RevitLinkType("Site.rvt", null));
            var landscapeType = host.Doc.Add(new RevitLinkType("Landscape.rvt", landscape.Doc));
            foreach (var type in new[] { structureType, rebarType, siteType, landscapeType })
            {
                host.Doc.Add(new RevitLinkInstance(type));
            }

            RevitUtil.Instance.Clear();
            var root = RevitUtil.Instance.GetDocuments(host.Doc);

            Assert.Equal("Host", root.Name);
            Assert.Equal(new[] { "Structure.rvt", "Site.rvt", "Landscape.rvt" }, root.LinkedDocuments.Select(d => d.Name));
            Assert.Equal(new[] { true, false, true }, root.LinkedDocuments.Select(d => d.IsLoaded));
            Assert.Equal("Rebar.rvt", root.LinkedDocuments[0].LinkedDocuments.Single().Name);
            var tree = new TreeViewVewModel(root);
            tree.Root.IsChecked = true;
            // Children[2] is Landscape. Unchecking it drops its walls, while Rebar, under the
            // checked Structure, stays in.
            tree.Root.Children[2].IsChecked = false;
            tree.Apply();

            var walls = DocumentHelper.GetElemets(host.Doc, root, BuiltInCategory.OST_Walls).ToList();
            // Two Exterior walls each come from host, Structure and Rebar; Site is not loaded and
            // Landscape is unchecked.
            Assert.Equal(new[] { host.Doc, host.Doc, structure.Doc, structure.Doc, rebar.Doc, rebar.Doc }, walls.Select(w => w.Document));
            // The material filter is an integer id. Structure is built the same way as the host,
            // so the host's Insulation id picks out both Structure walls.
            Assert.Equal(2, DocumentHelper.GetElemets(host.Doc, root, BuiltInCategory.OST_Walls, host.Insulation.Id.IntegerValue).Count(w => w.Document == structure.Doc));
        }

        [Fact]
        public void GetDocumentPhases_ListsThePhasesWithElements()
        {
            var model = new Model();
            model.Doc.Add(new Phase("Demolition"));

            Assert.Equal(new[] { "New Construction", "Demolition" }, RevitUtil.Instance.GetDocumentPhases(model.Doc).Select(p => p.Name));
            // Id holds the phase's integer id, and New Construction comes first.
            Assert.Equal(model.NewConstruction.Id.IntegerValue, RevitUtil.Instance.GetDocumentPhases(model.Doc).First().Id);
        }

        [Fact]
        public void LoadSpecialRules_ReadsTheDownloadedFileElseTheDefault()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ObdaTo.Constants.FILE_PATH_SPECIAL_RULES));
            try
            {
                // volumeFraction gives IsValueEnabled true and m3 gives Units.volume; fixed gives
                // false and m2 gives Units.area.
                File.WriteAllText(ObdaTo.Constants.FILE_PATH_SPECIAL_RULES, "[{\"type\":\"volumeFraction\",\"name\":\"Steel share\",\"requiredQuantityType\":\"m3\",\"unit\":\"%\",\"min\":1,\"max\":5},{\"type\":\"fixed\",\"name\":\"Coating\",\"requiredQuantityType\":\"m2\"}]");
                var rules = RevitUtil.Instance.LoadSpecialRules(true);
                Assert.Equal(new object[] { "Steel share", true, Units.volume, 1.0, 5.0, "%" }, new object[] { rules[0].Name, rules[0].IsValueEnabled, rules[0].RequiredQuantityType, rules[0].Min, rules[0].Max, rules[0].Unit });
                Assert.Equal(new object[] { "Coating", false, Units.area }, new object[] { rules[1].Name, rules[1].IsValueEnabled, rules[1].RequiredQuantityType });

                // JSON that cannot be parsed falls back to the built-in Reinforcement and Surface
                // treatment rules.
                File.WriteAllText(ObdaTo.Constants.FILE_PATH_SPECIAL_RULES, "{ broken");
                Assert.Equal(new[] { "Reinforcement", "Surface treatment" }, RevitUtil.Instance.LoadSpecialRules(true).Select(r => r.Name));
            }
            finally
            {
                File.Delete(ObdaTo.Constants.FILE_PATH_SPECIAL_RULES);
            }

            // With the file deleted and false passed, the defaults come back too.
            Assert.Equal(new[] { "Reinforcement", "Surface treatment" }, RevitUtil.Instance.LoadSpecialRules(false).Select(r => r.Name));
        }

        [Fact]
        public void Isolation_IsolatesTheMaterialsElementsInTheActiveViewAndResets()
        {
            var model = new Model();
            var uiDocument = new UIDocument(model.Doc);
            // Isolation needs an active view, and the new document has none until one is set.
            Assert.False(RevitUtil.Instance.CanIsolate(model.Doc));
            model.Doc.ActiveView = model.Doc.Add(new View("Level 1"));
            Assert.True(RevitUtil.Instance.CanIsolate(model.Doc));

            // Walls and columns carrying Insulation or Steel: the two Exterior walls by their
            // insulation, the column by its steel.
            var elements = DocumentHelper.GetElemets(model.Doc, new[] { (int)BuiltInCategory.OST_Walls, (int)BuiltInCategory.OST_StructuralColumns }, new[] { model.Insulation.Id.IntegerValue, model.Steel.Id.IntegerValue }).ToList();
            Assert.Equal(new Element[] { model.Wall1, model.Wall2, model.Column }, elements);
            // Windows hold only glass, so a steel filter finds none.
            Assert.Empty(DocumentHelper.GetElemets(model.Doc, new[] { (int)BuiltInCategory.OST_Windows }, new[] { model.Steel.Id.IntegerValue }));

            Assert.True(HighlightUtils.HighlightElements("Materials", uiDocument, elements));
            // The active view isolates exactly the given elements, in their order.
            Assert.Equal(elements.Select(e => e.Id), model.Doc.ActiveView.IsolatedElementIds);
            HighlightUtils.ResetHighlight(uiDocument);
            Assert.Empty(model.Doc.ActiveView.IsolatedElementIds);
            // No transaction is left open after the reset.
            Assert.False(model.Doc.IsModifiable);
        }
    }
}
