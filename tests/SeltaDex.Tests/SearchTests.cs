/*
 * Exercises SearchProvider filtering over its default material database, then MaterialsViewModel
 * mapping a Revit takeoff through that provider. The second test runs in a fixed order. Materials
 * are collected from the Model's document into a MaterialsModel before the view model is built,
 * and Load runs before any selection. After that, each selection narrows what the next step sees,
 * so choosing a material, rule, type and text leaves exactly one result to pick.
 * RevitUtil.Instance is one shared object, so it is cleared before collecting.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ObdaTo;
using SeltaDex.Models;
using Xunit;
using Units = SeltaDex.Enumerations.Units;

namespace SeltaDex.Tests
{
    public class SearchTests
    {
        [Fact]
        public void SearchProvider_FiltersTheDefaultDatabaseByTypeCountryNameAndUnit()
        {
            var provider = new SearchProvider();

            // Assert.Equal compares sequences in order, so these checks fix both the keys present
            // and the order they come back in.
            Assert.Equal(new[] { "LCA" }, provider.GetDataProperties().Keys);
            Assert.Equal(new[] { "EU", "US" }, provider.GetCountries("LCA").Keys);
            // An unknown data property gives an empty collection rather than an exception.
            Assert.Empty(provider.GetMaterials("other domain"));
            // The material type and the last argument are null here, and the three matches below
            // show that a null leaves that filter open.
            provider.Update("LCA", null, "EU", null);
            // An empty search text matches every EU record allowed for volume.
            Assert.Equal(new[] { "concrete_c30_37", "brick_clay", "timber_glulam" }, provider.Search("", Units.volume).Select(r => r.ResourceId));
            // Matching ignores case: BRICK finds Clay brick. With area as the unit, it is the only
            // match.
            Assert.Equal(new[] { "Clay brick" }, provider.Search("BRICK", Units.area).Select(r => r.Name));
            // This overload takes the countries as a list, and the steel match below shows that an
            // empty list does not exclude everything.
            provider.Update("LCA", "steel", new List<string>(), "epd");
            Assert.Equal(new[] { "steel_section" }, provider.Search("", Units.count).Select(r => r.ResourceId));
            // Unit codes compare without regard to case, so M3 passes for volume. Every code is
            // refused for the skip unit, and a null list gives false rather than throwing.
            Assert.True(provider.IsAllowed(new[] { "M3" }, Units.volume));
            Assert.False(provider.IsAllowed(new[] { "m3" }, Units.skip));
            Assert.False(provider.IsAllowed(null, Units.area));
        }

        [Fact]
        public void MaterialsViewModel_MapsTheSelectedMaterialThroughRevitUtilAndSearch()
        {
            var model = new Model();
            // Windows are counted per unit, while walls are measured by volume.
            var walls = Model.Category(BuiltInCategory.OST_Walls, Units.volume);
            var windows = Model.Category(BuiltInCategory.OST_Windows, Units.count);
            // Both categories' materials are collected, but Load then shows only the wall
            // materials because windows are excluded here.
            windows.Include = false;
            RevitUtil.Instance.Clear();
            var materials = new MaterialsModel();
            materials.Materials.AddRange(RevitUtil.Instance.CollectMaterials(model.Doc, RevitUtil.Instance.GetDocuments(model.Doc), walls, ElementId.InvalidElementId));
            materials.Materials.AddRange(RevitUtil.Instance.CollectMaterials(model.Doc, RevitUtil.Instance.GetDocuments(model.Doc), windows, ElementId.InvalidElementId));
            var categories = new CategoriesModel();
            categories.Categories.AddRange(new[] { walls, windows });
            // The last argument is a callback taking a label and an id; this test ignores it.
            var viewModel = new MaterialsViewModel(materials, categories, new SearchProvider(), RevitUtil.Instance, (label, id) => { });
            var refreshed = 0;
            // Counts RefreshData events, and the check further down expects exactly one across the
            // whole selection chain.
            viewModel.RefreshData += (s, e) => refreshed++;

            viewModel.Load();
            Assert.Equal(new[] { "Concrete", "Insulation" }, viewModel.Materials.Select(m => m.Name));
            // --None-- leads the list as the no-filter entry.
            Assert.Equal(new[] { "--None--", "concrete", "masonry", "steel", "timber", "glazing" }, viewModel.MaterialTypes.Keys);
            var concrete = viewModel.Materials[0];
            // Selecting a material fills in its thickness limits and the list of special rules
            // offered for it.
            viewModel.SelectedMaterial = concrete;
            Assert.Equal(200, concrete.ThicknessMin);
            Assert.Equal(new[] { "Reinforcement", "Surface treatment" }, viewModel.SpecialRules.Select(r => r.Name));
            viewModel.SelectedRule = viewModel.SpecialRules[0];
            // Type and text together must leave exactly one result, since Single throws on zero or
            // several.
            viewModel.SelectedMaterialType = "concrete";
            viewModel.SearchText = "ready";
            // Choosing the result writes its id and name into the selected material, and the
            // chosen rule's name becomes SpecificationKey.
            viewModel.SelectedResult = viewModel.SearchResults.Single();

            Assert.Equal(new object[] { "concrete_c30_37", "Ready-mix concrete C30/37", "Reinforcement", 1 }, new object[] { concrete.ResourceId, concrete.MappedMaterial, concrete.SpecificationKey, refreshed });
            // The flag reaches every material in the shared MaterialsModel, including those of the
            // excluded window category.
            viewModel.SkipAllZeroThicken = true;
            Assert.All(materials.Materials, m => Assert.True(m.SkipAllZeroThicken));

            var insulation = viewModel.Materials[1];
            // Refresh matches records to materials by id. Insulation takes mineral_wool, while
            // Concrete keeps the mapping it already had instead of taking the other record.
            viewModel.Refresh(new[]
            {
                new Record("mineral_wool", "Mineral wool", insulation.Id, (int)BuiltInCategory.OST_Walls, true, true),
                new Record("other", "Other", concrete.Id, (int)BuiltInCategory.OST_Walls, true, true),
            });
            Assert.Equal(new[] { "concrete_c30_37", "mineral_wool" }, viewModel.Materials.Select(m => m.ResourceId));
        }
    }
}
