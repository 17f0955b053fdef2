/*
 * Hosts the materials list by building a MaterialsViewModel from the injected models and services
 * and setting it as the data context. The model's isolate-material event is passed on to this
 * view's own OnIsolateMaterial subscribers. A RefreshData event from the model makes it reload
 * itself. Selecting rows in ParentGrid runs the model's isolate command unless isolation is
 * already active.
 */
namespace SeltaDex
{
    using SeltaDex.Models;
    using SeltaDex.Properties;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    /// <summary>
    /// Interaction logic for MaterialsView.xaml.
    /// </summary>
    public partial class MaterialsView : UserControl
    {
        private readonly MaterialsViewModel model;

        public MaterialsView(
            MaterialsModel materialsModel,
            CategoriesModel categoriesModel,
            ISearchProvider searchProvider,
            IRevitUtils revitlUtils,
            Action<string, string> LinkAction)
        {
            this.model = new MaterialsViewModel(materialsModel, categoriesModel, searchProvider, revitlUtils, LinkAction);
            this.model.OnIsolateMaterial += this.Model_OnIsolateMaterial;
            this.model.RefreshData += this.Model_OnRefreshData;
            // The data context is set before InitializeComponent, so bindings declared in the XAML
            // resolve against the model as soon as they are created.
            this.DataContext = this.model;
         
            this.InitializeComponent();
            // ParentGrid exists only once InitializeComponent has run, so its selection handler
            // can only be attached here.
            this.ParentGrid.SelectionChanged += this.DataGrid_OnSelectionChanged;
        }

        public event EventHandler<IsolateMaterialEventArgs> OnIsolateMaterial;

        public void Load()
        {
            this.model.Load();
        }

        public void Refresh(ICollection<Record> records)
        {
            this.model.Refresh(records);
        }

        public void OnLogIn(object sender, EventArgs e)
        {
            // When logged in, the show-material button works and its explanatory tooltip is
            // switched off.
            this.bttnShowMaterial.IsEnabled = true;
            ToolTipService.SetIsEnabled(this.bttnShowMaterial, false);
        }

        public void OnLogOut(object sender, EventArgs e)
        {
            // Reverses the log-in state and shows a tooltip explaining that the feature needs a
            // logged-in user.
            ToolTipService.SetIsEnabled(this.bttnShowMaterial, true);
            this.bttnShowMaterial.IsEnabled = false;
            this.bttnShowMaterial.ToolTip = SeltaDex.Properties.Resources.toEnableThisFunctionYouMustBeLogged;
        }

        internal MaterialsViewModel ViewModel
        {
            get { return this.model; }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void Model_OnIsolateMaterial(object sender, IsolateMaterialEventArgs e)
        {
            this.OnIsolateMaterial?.Invoke(sender, e);
        }

        private void Model_OnRefreshData(object sender, EventArgs e)
        {
            this.model.Load();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var comboBox = sender as ComboBox;

            if (comboBox != null)
            {
                // Choosing the "--None--" entry clears the selection, so the combo box ends up
                // empty rather than showing that placeholder.
                if (comboBox.SelectedValue != null && comboBox.SelectedValue.Equals("--None--"))
                {
                    comboBox.SelectedIndex = -1;
                }
            }
        }

        private void DataGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The isolate command runs only while no isolation is active and at least one row is
            // selected; clearing the selection does nothing.
            if (!this.model.IsIsolate)
            {
                if (this.ParentGrid.SelectedItems.Count > 0)
                {
                    this.model.IsolateMaterial?.Execute(this);
                }
            }
        }
    }
}
