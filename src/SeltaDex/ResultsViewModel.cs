namespace SeltaDex
{
    using System;
    using System.Linq;
    using System.Windows.Data;
    using System.Windows.Input;

    using Autodesk.Revit.DB;

    using SeltaDex.Enumerations;
    using SeltaDex.Events;

    /// <summary>
    /// Drives the results grid: the carbon filters, hiding the materials that were not calculated,
    /// isolating the selected materials and showing a material's details.
    /// </summary>
    public class ResultsViewModel
    {
        private readonly Action<string, string> linkAction;
        private readonly IRevitUtils revitUtils;
        private readonly Document document;
        private bool isHideNonCalculated;
        private int filterIntensity = -1;
        private int filterImpact = -1;

        public ResultsViewModel(Action<string, string> linkAction, IRevitUtils revitUtils, Document document)
        {
            this.linkAction = linkAction;
            this.revitUtils = revitUtils;
            this.document = document;
            this.IsolateMaterial = new DelegateCommand(view => this.Isolate(view as ResultsView));
            this.ShowMaterial = new DelegateCommand(item =>
            {
                if (item is Record record && record.IsCalculated)
                {
                    this.linkAction(record.Label, record.Link);
                }
            });
        }

        public event EventHandler<IsolateMaterialEventArgs> OnIsolateMaterial;

        public event EventHandler<CarbonEventArgs> OnCarbonImpcatFilter;

        public event EventHandler OnHiddenNonCalculated;

        public ListCollectionView Records { get; set; }

        /// <summary>
        /// True while an isolation is being carried out.
        /// </summary>
        public bool IsIsolate { get; private set; }

        /// <summary>
        /// Isolates the materials selected in the ResultsView given as parameter.
        /// </summary>
        public ICommand IsolateMaterial { get; }

        /// <summary>
        /// Shows the details of the record given as parameter.
        /// </summary>
        public ICommand ShowMaterial { get; }

        /// <summary>
        /// The intensity filter chosen, 0 to 4 for options 1 to 5, -1 for none.
        /// </summary>
        public int FilterIntensity
        {
            get => this.filterIntensity;
            set => this.Filter(CarbonFilterType.Intensity, this.filterIntensity = value);
        }

        /// <summary>
        /// The impact filter chosen, 0 to 4 for options 1 to 5, -1 for none.
        /// </summary>
        public int FilterImpact
        {
            get => this.filterImpact;
            set => this.Filter(CarbonFilterType.Impcat, this.filterImpact = value);
        }

        public bool IsHideNonCalculated
        {
            get => this.isHideNonCalculated;
            set
            {
                this.isHideNonCalculated = value;
                foreach (Record record in this.Records.SourceCollection)
                {
                    record.IsDisplay = record.IsSummary || record.IsCalculated || !value;
                }

                this.Records.Filter = r => ((Record)r).IsDisplay;
                this.OnHiddenNonCalculated?.Invoke(this, EventArgs.Empty);
            }
        }

        public void ResetIsolationAction()
        {
            this.OnIsolateMaterial?.Invoke(this, new IsolateMaterialEventArgs { Isolate = false });
        }

        private void Filter(CarbonFilterType filterType, int index)
        {
            if (index >= 0)
            {
                this.OnCarbonImpcatFilter?.Invoke(this, new CarbonEventArgs { CarbonFilter = filterType, CarbonFilterData = index + 1 });
            }
        }

        private void Isolate(ResultsView view)
        {
            var records = view?.dataGrid.SelectedItems.OfType<Record>().Where(r => !r.IsSummary).ToList();
            if (records == null || !records.Any() || !this.revitUtils.CanIsolate(this.document))
            {
                return;
            }

            this.IsIsolate = true;
            this.OnIsolateMaterial?.Invoke(this, new IsolateMaterialEventArgs
            {
                Isolate = true,
                MaterialId = records.Select(r => r.MaterialId).Distinct().ToList(),
                CategotylId = records.Select(r => r.BuiltInCategory).Distinct().ToList(),
            });
            this.IsIsolate = false;
        }
    }
}
