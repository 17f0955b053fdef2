/*
 * Gathers export settings for the active model and hands them to the host through events. The
 * constructor builds the tree of linked models, fills the phases and creates the materials view
 * over the same categories and materials models this dialog fills. Categories are collected only
 * when the Categories tab is shown, and they are marked stale when the Linked Models tab is left
 * or the phase changes. Toggling a category adds or removes its materials. Export and results
 * requests carry the three models, and Save stores the records that ShowResults receives.
 */
namespace SeltaDex
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;

    using Autodesk.Revit.DB;

    using SeltaDex.Models;

    using Units = SeltaDex.Enumerations.Units;

    /// <summary>
    /// The SeltaDex dialog: linked models, phase, categories, materials and properties of the
    /// active model, sign-in, export, results and saving the mappings.
    /// </summary>
    public partial class MainDialog : Window
    {
        private readonly Document document;
        private readonly Func<string, string, string> login;
        private readonly IRevitUtils revitUtils;
        private readonly Action<string, string> linkAction;
        private readonly LinkDocument linkDocument;
        private readonly StudyView studyView;
        private readonly MaterialsView materialsView;
        private readonly CategoriesModel categoriesModel = new CategoriesModel();
        private readonly MaterialsModel materialsModel = new MaterialsModel();
        /// <summary>
        /// Replaced rather than cleared whenever a category's inclusion changes, so Arguments
        /// always passes the current instance.
        /// </summary>
        private PropertiesModel propertiesModel = new PropertiesModel();
        /// <summary>
        /// Empty until ShowResults runs, so a Save before any results passes this empty list.
        /// </summary>
        private ICollection<Record> records = new List<Record>();
        /// <summary>
        /// True while the category list matches the current links and phase; leaving the Linked
        /// Models tab or changing the phase clears it.
        /// </summary>
        private bool categoriesCollected;

        /// <param name="login">Signs in with a name and password; gives the user name, empty when it failed.</param>
        /// <param name="verifyUser">Gives the user signed in before.</param>
        public MainDialog(Document document, Func<string, string, string> login, Func<UserModel> verifyUser, ISearchProvider searchProvider, IRevitUtils revitUtils, Action<string, string> linkAction)
        {
            this.document = document;
            this.login = login;
            this.revitUtils = revitUtils;
            this.linkAction = linkAction;
            this.InitializeComponent();
            // ProgressModel is static, so every dialog instance binds its panel to one shared
            // object.
            this.progressPanel.DataContext = ProgressModel;
            this.columnUnit.ItemsSource = Enum.GetValues(typeof(Units));

            this.linkDocument = revitUtils.GetDocuments(document);
            this.studyView = new StudyView(this.linkDocument);
            this.tabLinkedModels.Content = this.studyView;
            this.cbPhases.ItemsSource = revitUtils.GetDocumentPhases(document);

            this.materialsView = new MaterialsView(this.materialsModel, this.categoriesModel, searchProvider, revitUtils, linkAction);
            this.materialsView.OnIsolateMaterial += this.View_OnIsolateMaterial;
            this.tabMaterials.Content = this.materialsView;

            var user = verifyUser();
            // A stored user who is not authorized gives an empty name, which puts the materials
            // view in its signed-out state.
            this.SignedIn(user.IsAuthorized ? user.UserName : string.Empty);
        }

        public event EventHandler<ExecuteEventArgs> OnExecute;

        public event EventHandler<ExecuteEventArgs> OnGetResults;

        public event EventHandler<IsolateMaterialEventArgs> OnIsolateMaterial;

        public static ProgressModel ProgressModel { get; } = new ProgressModel();

        /// <summary>
        /// None chosen means all phases.
        /// </summary>
        private ElementId PhaseId => this.cbPhases.SelectedItem is PhaseModel phase ? new ElementId(phase.Id) : ElementId.InvalidElementId;

        public void ShowProgressBar()
        {
            this.progressPanel.Visibility = Visibility.Visible;
        }

        public void HideProgressBar()
        {
            this.progressPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The results view's own results request goes through the same handler as the button.
        /// materialsView.Refresh then maps still unmapped materials to the resources these records
        /// name.
        /// </summary>
        public void ShowResults(ICollection<Record> records, Action<string, string> linkAction)
        {
            this.records = records;
            var resultsView = new ResultsView(records, linkAction, this.revitUtils, this.document);
            resultsView.OnGetResults += this.GetResults_Click;
            resultsView.OnIsolateMaterial += this.View_OnIsolateMaterial;
            this.tabResults.Content = resultsView;
            this.tabResults.IsSelected = true;
            this.materialsView.Refresh(records);
        }

        private ExecuteEventArgs Arguments()
        {
            return new ExecuteEventArgs { Categories = this.categoriesModel, Properties = this.propertiesModel, Materials = this.materialsModel };
        }

        private void SignedIn(string userName)
        {
            this.txtUser.Text = userName;
            if (string.IsNullOrEmpty(userName))
            {
                this.materialsView.OnLogOut(this, EventArgs.Empty);
            }
            else
            {
                this.materialsView.OnLogIn(this, EventArgs.Empty);
            }
        }

        private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a routed event that bubbles up from combo boxes and grids inside
            // the tabs, so only a change of the tab control itself is handled.
            if (e.Source != this.tabs)
            {
                return;
            }

            // Whenever the Linked Models tab loses selection, the study view's choices are applied
            // to the tree. The categories are marked stale because the links in use may now
            // differ.
            if (e.RemovedItems.Contains(this.tabLinkedModels))
            {
                this.studyView.Apply();
                this.categoriesCollected = false;
            }

            // Collection waits until the Categories tab is shown, so several phase or link changes
            // cost a single collection.
            if (this.tabCategories.IsSelected && !this.categoriesCollected)
            {
                this.CollectCategories();
            }
        }

        private void Phases_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.categoriesCollected = false;
        }

        private void CollectCategories()
        {
            this.categoriesCollected = true;
            // Materials are cleared along with the categories because each one points to a
            // category object that is about to be replaced; they come back only through
            // Category_IsIncludedChanged.
            this.materialsModel.Materials.Clear();
            this.categoriesModel.Categories.Clear();
            foreach (var category in this.revitUtils.CollectCategories(this.document, this.linkDocument, this.PhaseId))
            {
                // Each category starts included. The handlers are attached after construction, so
                // creating the category raises neither event here.
                var categoryModel = new CategoryModel(category, true, new CategoryDefaultSettings());
                categoryModel.IsIncludedChanged += this.Category_IsIncludedChanged;
                categoryModel.UnitChanged += this.Category_UnitChanged;
                this.categoriesModel.Categories.Add(categoryModel);
            }

            this.gridCategories.ItemsSource = this.categoriesModel.Categories.ToList();
            this.materialsView.Load();
        }

        private void Category_IsIncludedChanged(object sender, EventArgs e)
        {
            var category = (CategoryModel)sender;
            // Removing first means that switching a category on adds its materials once, and
            // switching it off leaves none.
            this.materialsModel.Materials.RemoveAll(m => m.Category == category);
            if (category.Include)
            {
                this.materialsModel.Materials.AddRange(this.revitUtils.CollectMaterials(this.document, this.linkDocument, category, this.PhaseId));
            }

            // The properties grid is rebound to a fresh model, so any earlier property choices are
            // dropped.
            this.propertiesModel = new PropertiesModel();
            this.gridProperties.ItemsSource = this.propertiesModel.Properties;
            this.materialsView.Load();
        }

        private void Category_UnitChanged(object sender, EventArgs e)
        {
            var category = (CategoryModel)sender;
            // Every material of the category takes the category's new unit; ToList is needed
            // because ForEach is a List method.
            this.materialsModel.Materials.Where(m => m.Category == category).ToList().ForEach(m => m.Unit = category.Unit);
            this.materialsView.Load();
        }

        private void View_OnIsolateMaterial(object sender, IsolateMaterialEventArgs e)
        {
            this.OnIsolateMaterial?.Invoke(sender, e);
        }

        private void LogIn_Click(object sender, RoutedEventArgs e)
        {
            // The delegate gives an empty name on failure, which SignedIn treats as signed out;
            // only a success refreshes the materials and reloads the lists.
            var userName = this.login(this.txtLogin.Text, this.txtPassword.Password);
            this.SignedIn(userName);
            if (!string.IsNullOrEmpty(userName))
            {
                this.revitUtils.RefreshMaterials();
                this.materialsView.Load();
            }
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            this.OnExecute?.Invoke(this, this.Arguments());
        }

        private void GetResults_Click(object sender, EventArgs e)
        {
            this.OnGetResults?.Invoke(this, this.Arguments());
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Passes every material in the shared model, with the records from the last
            // ShowResults or an empty list if there were none.
            this.revitUtils.Save(this.materialsModel.Materials, this.records, this.document);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            this.revitUtils.Clear();
        }
    }
}
