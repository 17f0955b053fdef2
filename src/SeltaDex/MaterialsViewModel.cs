/*
 * Backs the materials grid. Load lists the materials of the included categories, along with the
 * resource types and countries of the first data domain. Selecting a material works out its
 * quantities and special rules and runs a search, and each change of type, country or text runs
 * the search again using the material's unit. Choosing a result, or Refresh with calculated
 * records, writes a resource id and name onto a material and raises RefreshData. Isolation and the
 * details page go to the host through an event and a delegate.
 */
namespace SeltaDex
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows.Input;

    using SeltaDex.Models;

    /// <summary>
    /// Drives the materials grid: the selected material's quantities and special rules, the search
    /// that maps it to a resource, its details page and isolation. It touches no WPF type.
    /// </summary>
    public class MaterialsViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Used as both the key and the value of the extra entry that WithNone puts in the type and
        /// country lists.
        /// </summary>
        private const string NONE = "--None--";

        private readonly MaterialsModel materialsModel;
        private readonly CategoriesModel categoriesModel;
        private readonly ISearchProvider searchProvider;
        private readonly IRevitUtils revitUtils;
        private readonly Action<string, string> linkAction;
        /// <summary>
        /// Null until a row is chosen; without it, Search, Isolate, the rule and result setters and
        /// ShowMaterial do nothing.
        /// </summary>
        private MaterialModel selectedMaterial;
        private string selectedMaterialType;
        private string selectedCountry;
        private string searchText;
        /// <summary>
        /// Only answers the getter; the setter pushes the value onto the materials that are in the
        /// model at that moment.
        /// </summary>
        private bool skipAllZeroThicken;

        public MaterialsViewModel(MaterialsModel materialsModel, CategoriesModel categoriesModel, ISearchProvider searchProvider, IRevitUtils revitUtils, Action<string, string> linkAction)
        {
            this.materialsModel = materialsModel;
            this.categoriesModel = categoriesModel;
            this.searchProvider = searchProvider;
            this.revitUtils = revitUtils;
            this.linkAction = linkAction;
            this.IsolateMaterial = new DelegateCommand(_ => this.Isolate());
            this.ShowMaterial = new DelegateCommand(_ =>
            {
                // The details page opens only when revitUtils reports a sign-in and the material
                // has a resource id; linkAction receives the mapped name and that id.
                if (this.revitUtils.IsAuthorized() && !string.IsNullOrEmpty(this.selectedMaterial?.ResourceId))
                {
                    this.linkAction(this.selectedMaterial.MappedMaterial, this.selectedMaterial.ResourceId);
                }
            });
        }

        public event EventHandler<IsolateMaterialEventArgs> OnIsolateMaterial;

        /// <summary>
        /// Raised when a mapping changed what the grid shows.
        /// </summary>
        public event EventHandler RefreshData;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The materials of the included categories.
        /// </summary>
        public List<MaterialModel> Materials { get; private set; } = new List<MaterialModel>();

        public Dictionary<string, string> MaterialTypes { get; private set; } = new Dictionary<string, string>();

        public Dictionary<string, string> Countries { get; private set; } = new Dictionary<string, string>();

        public List<AdditionalRule> SpecialRules { get; private set; } = new List<AdditionalRule>();

        public List<SearchResult> SearchResults { get; private set; } = new List<SearchResult>();

        /// <summary>
        /// True while an isolation is being carried out.
        /// </summary>
        public bool IsIsolate { get; private set; }

        public ICommand IsolateMaterial { get; }

        public ICommand ShowMaterial { get; }

        /// <summary>
        /// Selecting a material works out its quantities, loads the special rules that fit it and
        /// searches for it.
        /// </summary>
        public MaterialModel SelectedMaterial
        {
            get => this.selectedMaterial;
            set
            {
                this.selectedMaterial = value;
                // A null selection skips the work and only raises the notifications.
                if (value != null)
                {
                    this.revitUtils.ProcessMaterial(value, value.Document, true);
                    this.SpecialRules = this.revitUtils.LoadSpecialRules(this.revitUtils.HasThickness(value, value.Document));
                    this.Search();
                }

                // SelectedRule is derived from both the material and SpecialRules, so it is
                // announced along with them.
                this.Changed(nameof(this.SelectedMaterial), nameof(this.SpecialRules), nameof(this.SelectedRule));
            }
        }

        /// <summary>
        /// The special rule the selected material's additional specification names.
        /// </summary>
        public AdditionalRule SelectedRule
        {
            // There is no backing field; the rule is looked up by Name on each read.
            get => this.SpecialRules.FirstOrDefault(r => r.Name == this.selectedMaterial?.SpecificationKey);
            set
            {
                if (this.selectedMaterial != null)
                {
                    this.selectedMaterial.SpecificationKey = value?.Name;
                    // A value is kept only for a rule that takes one, so clearing the rule or
                    // picking one without a value leaves no stale value behind.
                    if (value == null || !value.IsValueEnabled)
                    {
                        this.selectedMaterial.SpecificationValue = null;
                    }
                }
            }
        }

        public string SelectedMaterialType
        {
            get => this.selectedMaterialType;
            set
            {
                this.selectedMaterialType = value;
                // Each filter setter searches at once; with no material selected, the value is
                // only stored and used at the next selection.
                this.Search();
            }
        }

        public string SelectedCountry
        {
            get => this.selectedCountry;
            set
            {
                this.selectedCountry = value;
                this.Search();
            }
        }

        public string SearchText
        {
            get => this.searchText;
            set
            {
                this.searchText = value;
                this.Search();
            }
        }

        /// <summary>
        /// Choosing a result maps the selected material to that resource.
        /// </summary>
        public SearchResult SelectedResult
        {
            get => null;
            set
            {
                if (value != null && this.selectedMaterial != null)
                {
                    this.selectedMaterial.ResourceId = value.ResourceId;
                    this.selectedMaterial.MappedMaterial = value.Name;
                    // Raised so the grid shows the new mapping; nothing is raised when either the
                    // result or the material is null.
                    this.RefreshData?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// One check box sets it on every material.
        /// </summary>
        public bool SkipAllZeroThicken
        {
            get => this.skipAllZeroThicken;
            set
            {
                this.skipAllZeroThicken = value;
                // Every material in the model is set, not only those listed in Materials.
                this.materialsModel.Materials.ForEach(m => m.SkipAllZeroThicken = value);
            }
        }

        public void Load()
        {
            // Materials of excluded categories are left out; the order follows the category list,
            // then the model's order within each category.
            this.Materials = this.categoriesModel.Categories.Where(c => c.Include).SelectMany(c => this.materialsModel.Materials.Where(m => m.Category == c)).ToList();
            // Null when the database has no data domains; with SearchProvider, a null domain lets
            // every resource through.
            var dataDomain = this.searchProvider.GetDataProperties().Keys.FirstOrDefault();
            this.MaterialTypes = WithNone(this.searchProvider.GetMaterials(dataDomain));
            this.Countries = WithNone(this.searchProvider.GetCountries(dataDomain));
            this.Changed(nameof(this.Materials), nameof(this.MaterialTypes), nameof(this.Countries));
        }

        /// <summary>
        /// A calculated record names the resource its material was calculated with; a material that
        /// has no resource takes it, so that Save stores it.
        /// </summary>
        public void Refresh(ICollection<Record> records)
        {
            // Only calculated records that name a resource are used.
            foreach (var record in records.Where(r => r.IsCalculated && !string.IsNullOrEmpty(r.Link)))
            {
                // A material matches by id and by its category's number, and only while it has no
                // resource, so existing mappings are kept. Two materials with the same id in
                // different categories are told apart by BuiltInCategory.
                foreach (var material in this.materialsModel.Materials.Where(m => m.Id == record.MaterialId && (int)m.Category.BuiltInCategory == record.BuiltInCategory && string.IsNullOrEmpty(m.ResourceId)))
                {
                    material.ResourceId = record.Link;
                    material.MappedMaterial = record.Label;
                }
            }

            this.RefreshData?.Invoke(this, EventArgs.Empty);
        }

        private static Dictionary<string, string> WithNone(Dictionary<string, string> values)
        {
            var result = new Dictionary<string, string> { { NONE, NONE } };
            foreach (var pair in values)
            {
                // The indexer is used, so a key equal to NONE overwrites that entry's value
                // instead of throwing.
                result[pair.Key] = pair.Value;
            }

            return result;
        }

        private void Search()
        {
            if (this.selectedMaterial == null)
            {
                return;
            }

            // The search always uses the first data domain. With SearchProvider, an empty country
            // becomes no country filter, and the null type lets every source type through.
            this.searchProvider.Update(this.searchProvider.GetDataProperties().Keys.FirstOrDefault(), this.selectedMaterialType, this.selectedCountry, null);
            // Null text becomes empty, and an empty string is found in every name, so no text
            // lists every filtered resource that allows the unit.
            this.SearchResults = this.searchProvider.Search(this.searchText ?? string.Empty, this.selectedMaterial.Unit).ToList();
            this.Changed(nameof(this.SearchResults));
        }

        private void Isolate()
        {
            if (this.selectedMaterial == null || !this.revitUtils.CanIsolate(this.selectedMaterial.Document))
            {
                return;
            }

            // IsIsolate stays true only while the handlers run, since the event is raised
            // synchronously. Each list holds one entry, and the category is sent as its integer
            // value.
            this.IsIsolate = true;
            this.OnIsolateMaterial?.Invoke(this, new IsolateMaterialEventArgs
            {
                Isolate = true,
                MaterialId = new List<int> { this.selectedMaterial.Id },
                CategotylId = new List<int> { (int)this.selectedMaterial.Category.BuiltInCategory },
            });
            this.IsIsolate = false;
        }

        private void Changed(params string[] names)
        {
            foreach (var name in names)
            {
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
