/*
 * Shows calculation results as a grid whose columns are generated at run time from the property
 * list of one header record, and binds it to a ResultsViewModel. Column sorting is redirected to a
 * GroupSort. Grouping by a column (from a header context menu or the two group buttons) inserts
 * one summary record per group that totals the carbon columns. Filter events from the model select
 * rows by carbon-intensity quintile or by cumulative share of total impact. Row selection drives
 * the model's isolate command, and the view passes on the model's isolate event and raises
 * OnGetResults on refresh.
 */
namespace SeltaDex
{
    using Autodesk.Revit.DB;
    using SeltaDex.Enumerations;
    using SeltaDex.Events;
    using SeltaDex.Properties;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Data;
    using System.Windows.Documents;
    using System.Windows.Input;
    using System.Windows.Media;

    using Binding = System.Windows.Data.Binding;

    /// <summary>
    /// Interaction logic for ResultsView.xaml
    /// </summary>
    public partial class ResultsView : UserControl
    {
        /// <summary>
        /// Header text of the column currently used for grouping; set by the context menu or the
        /// group buttons and read by Sort and AddPropertyToSummRecord.
        /// </summary>
        private string propertyName = string.Empty;
        /// <summary>
        /// Summary rows added by the last Sort, kept so the next Sort can remove them before
        /// regrouping.
        /// </summary>
        private List<Record> summaryRecords = new List<Record>();
        private ResultsViewModel model;

        /// <summary>
        /// Name of the filter combo box last changed; once set, a later grid selection change
        /// clears both filter combo boxes.
        /// </summary>
        private string selectedFilter;

        public ResultsView(IEnumerable<Record> resords, Action<string, string> LinkAction, IRevitUtils revitUtils, Document document)
        {
            this.InitializeComponent();
            this.dataGrid.MouseRightButtonUp += this.DataGrid_MouseRightButtonUp;
            ObservableCollection<Record> records = new ObservableCollection<Record>(resords);

            // With no records, the buttons are disabled and the constructor returns early, so
            // model stays null, no columns are built and the grid selection and load handlers are
            // never attached.
            if (!records.Any())
            {
                this.bttnIsolate.IsEnabled = false;
                this.bttnIsolate.Content = "Isolate material";
                this.bttnShowMaterial.IsEnabled = false;
                this.checkIsHideNonCalc.IsEnabled = false;

                return;
            }

            // Columns come from the first record that has a summary property, or from the first
            // record otherwise. Every cell binds by index into Properties, so other records are
            // expected to list their properties in the same order.
            Record recordHeader = records.FirstOrDefault(r => r.Properties.Any(p => p.UseInSummary));
            if (recordHeader == null)
            {
                recordHeader = records.First();
            }

            // PropertyLink values are treated as numeric and get the right-aligned cell style.
            var properties = recordHeader.Properties.Select((x, i) => new { Name = x.Name, Index = i, UseInSummary = x.UseInSummary, IsDecimal = x is PropertyLink }).ToArray();

            this.model = new ResultsViewModel(LinkAction, revitUtils, document);
            this.model.Records = new ListCollectionView(records);
            this.model.OnIsolateMaterial += this.Model_OnIsolateMaterial;
            this.dataGrid.Sorting += this.DataGrid_Sorting;
            this.model.OnCarbonImpcatFilter += this.Model_OnCarbonImpcatFilter;
            this.model.OnHiddenNonCalculated += this.Model_OnHiddenNonCalculated;
            // Sorting on IsSummary ascending places rows with IsSummary false ahead of summary
            // rows.
            this.model.Records.SortDescriptions.Add(new SortDescription(nameof(Record.IsSummary), ListSortDirection.Ascending));

            this.DataContext = this.model;

            var rightAlignedCellStyle = new Style(typeof(TextBlock));
            rightAlignedCellStyle.Setters.Add(new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Right));

            var leftAlignedCellStyle = new Style(typeof(TextBlock));
            foreach (var prop in properties)
            {
                var binding = new Binding($"Properties[{prop.Index}].Value");
                var column = new DataGridTextColumn
                {
                    Header = prop.Name,

                    Binding = binding,
                    IsReadOnly = true,
                    SortMemberPath = string.Format(CultureInfo.InvariantCulture, "Properties[{0}].Value", prop.Index),
                    ElementStyle = prop.IsDecimal ? rightAlignedCellStyle : leftAlignedCellStyle
                };

                // These three numeric columns get half the width of the other columns.
                if (prop.Name.Equals("tons CO₂e") || prop.Name.Equals("kg CO₂e/m³") || prop.Name.Equals("% of total"))
                {
                    column.Width = new DataGridLength(column.ActualWidth / 2, column.Width.UnitType);
                }

                this.dataGrid.Columns.Add(column);
            }

            this.dataGrid.SelectionChanged += this.DataGrid_OnSelectionChanged;
            this.dataGrid.Loaded += this.DataGrid_OnLoaded;
        }

        public event EventHandler<ExecuteEventArgs> OnGetResults;

        public event EventHandler<IsolateMaterialEventArgs> OnIsolateMaterial;

        private void Model_OnHiddenNonCalculated(object sender, EventArgs e)
        {
            // After non-calculated rows are hidden, the selection is reset to the first record
            // whose IsDisplay is true; if there is none, nothing stays selected.
            this.dataGrid.SelectedItems.Clear();
            foreach (Record item in this.dataGrid.Items)
            {
                if (item.IsDisplay)
                {
                    this.dataGrid.SelectedItems.Add(item);
                    break;
                }
            }
        }

        private void DataGrid_OnLoaded(object sender, RoutedEventArgs e)
        {
            // This handler is attached only when records exist, so the grid has at least one item
            // here.
            if (this.dataGrid.Items[0] != null)
            {
                this.dataGrid.SelectedItems.Add(this.dataGrid.Items[0]);
            }
        }

        private void Model_OnCarbonImpcatFilter(object sender, CarbonEventArgs e)
        {
            var filterCarbonData = e.CarbonFilterData;
            var filterType = e.CarbonFilter;
            // Each filter replaces the previous selection instead of adding to it.
            this.dataGrid.SelectedItems.Clear();
            if (filterType.Equals(CarbonFilterType.Impcat))
            {
                this.FilterImpactItems(filterCarbonData);
            }
            else
            {
                this.FilterIntensityItems(filterCarbonData);
            }
        }

        private void FilterIntensityItems(int filterCarbonData)
        {
            foreach (Record item in this.dataGrid.Items)
            {
                // Rows without the quintile property are skipped. A value that does not parse
                // stays 0 and matches no case.
                var property = item.Properties.FirstOrDefault(propert => propert.Name.Equals("Carbon Intensity quintile (1-highest)"));
                if (property != null)
                {
                    int value = 0;
                    Int32.TryParse(property.Value.ToString(), out value);
                    // Filter choices 1 to 4 select quintiles 1 up to that number (choice 3 selects
                    // quintiles 1, 2 and 3), while choice 5 selects only quintile 5. Any other
                    // choice selects nothing.
                    switch (filterCarbonData)
                    {
                        case 1:
                            if (value.Equals(1))
                            {
                                this.dataGrid.SelectedItems.Add(item);
                            }

                            break;
                        case 2:
                            if (value.Equals(1) || value.Equals(2))
                            {
                                this.dataGrid.SelectedItems.Add(item);
                            }

                            break;

                        case 3:
                            if (value.Equals(1) || value.Equals(2) || value.Equals(3))
                            {
                                this.dataGrid.SelectedItems.Add(item);
                            }

                            break;
                        case 4:
                            if (value.Equals(1) || value.Equals(2) || value.Equals(3) || value.Equals(4))
                            {
                                this.dataGrid.SelectedItems.Add(item);
                            }

                            break;
                        case 5:
                            if (value.Equals(5))
                            {
                                this.dataGrid.SelectedItems.Add(item);
                            }

                            break;
                        default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Subtotal rows and rows whose "% of total" is "-" are left out. Any other value is cast
        /// directly to double, so it must be a boxed double.
        /// </summary>
        private void FilterImpactItems(int filterCarbonData)
        {
            var impactMap = new Dictionary<Record, double>();
            foreach (Record item in this.dataGrid.Items)
            {
                var property = item.Properties.FirstOrDefault(propert => propert.Name.Equals("% of total"));
                if (property != null && !item.IsSummary)
                {
                    if (!property.Value.Equals("-"))
                    {
                        // Each remaining value is unboxed straight to double.
                        impactMap.Add(item, (double)property.Value);
                    }
                }
            }

            IOrderedEnumerable<KeyValuePair<Record, double>> orderedMap;

            // Choices 1, 2 and 4 take the largest shares first until they reach 33.3, 50 or 80
            // percent. Choice 3 takes the smallest shares first until they reach 20 percent.
            // Choice 5 and any other value select nothing.
            switch (filterCarbonData)
            {
                case 1:
                    orderedMap = impactMap.OrderByDescending(x => x.Value);
                    this.SelectItems(orderedMap, 33.3);
                    break;
                case 2:
                    orderedMap = impactMap.OrderByDescending(x => x.Value);
                    this.SelectItems(orderedMap, 50); break;
                case 3:
                    orderedMap = impactMap.OrderBy(x => x.Value);
                    this.SelectItems(orderedMap, 20); break;
                case 4:
                    orderedMap = impactMap.OrderByDescending(x => x.Value);
                    this.SelectItems(orderedMap, 80); break;
                case 5:
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Selects entries in the given order and keeps a running total, stopping once that total
        /// reaches index or the list ends; the entry that crosses the limit is still selected. For
        /// example, shares 40, 30, 20, 10 with a limit of 50: 40 is added (total 40), then 30
        /// (total 70), then the loop stops, so two rows are selected.
        /// </summary>
        private void SelectItems(IOrderedEnumerable<KeyValuePair<Record, double>> map, double index)
        {
            double currentValue = 0;
            int position = 0;
            var itemList = map.ToList();
            while (currentValue < index && position < itemList.Count)
            {
                currentValue += itemList[position].Value;
                this.dataGrid.SelectedItems.Add(itemList[position].Key);
                position++;
            }
        }

        private void DataGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Any non-empty selection, including one made by a filter, triggers the isolate
            // command unless isolation is already active.
            if (!this.model.IsIsolate && this.dataGrid.SelectedItems.Count > 0)
            {
                this.model.IsolateMaterial?.Execute(this);
            }

            // Once a filter has been used, a grid selection change that does not come from a combo
            // box with its drop-down open clears both filter combo boxes, so they no longer appear
            // to describe a selection the user has since changed by hand.
            if (!string.IsNullOrEmpty(this.selectedFilter) && !this.IsComboBoxDropDownOpen(e))
            {
                if (this.cbFilterIntensity.SelectedIndex != -1 || this.cbFilterIntensity.SelectedValue != null || this.cbFilterIntensity.Text != null || this.cbFilterIntensity.SelectedItem != null || this.cbFilterIntensity.SelectedValuePath != null)
                {
                    this.cbFilterIntensity.SelectedIndex = -1;
                    this.cbFilterIntensity.Text = string.Empty;
                    this.cbFilterIntensity.SelectedValue = null;
                    this.cbFilterIntensity.SelectedItem = null;
                }

                if (this.cbFilterImpcats.SelectedIndex != -1 || this.cbFilterImpcats.SelectedValue != null || this.cbFilterImpcats.Text != null || this.cbFilterImpcats.SelectedItem != null || this.cbFilterImpcats.SelectedValuePath != null)
                {
                    this.cbFilterImpcats.SelectedIndex = -1;
                    this.cbFilterImpcats.Text = string.Empty;
                    this.cbFilterImpcats.SelectedValue = null;
                    this.cbFilterIntensity.SelectedItem = null;
                }
            }
        }

        private void Model_OnIsolateMaterial(object sender, IsolateMaterialEventArgs e)
        {
            this.OnIsolateMaterial?.Invoke(sender, e);
        }

        private void DataGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            var column = e.Column;
            // Marking the event handled stops the DataGrid's built-in sort, so only the custom
            // sort below applies.
            e.Handled = true;
            // The direction toggles: an unsorted or descending column becomes ascending, and an
            // ascending one becomes descending.
            ListSortDirection direction = column.SortDirection != ListSortDirection.Ascending ? ListSortDirection.Ascending : ListSortDirection.Descending;
            column.SortDirection = direction;
            // GroupSort receives the column header text as the property name, not the binding
            // path.
            this.model.Records.CustomSort = new GroupSort
            {
                PropertyName = column.Header.ToString(),
                SortDirection = direction,
            };
        }

        private void DataGrid_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A click on a Run inside a text cell ends here. A Run is not a Visual, so
            // VisualTreeHelper.GetParent cannot walk up from it.
            DependencyObject originalSource = e.OriginalSource as DependencyObject;

            if (originalSource is Run)
            {
                return;
            }

            // Walks up the visual tree until it reaches a column header. If the parent lookup
            // throws or the walk runs off the top, no menu is built.
            while (originalSource != null && !(originalSource is DataGridColumnHeader))
            {
                try
                {
                    originalSource = VisualTreeHelper.GetParent(originalSource);
                }
                catch
                {
                    return;
                }
            }

            if (originalSource == null)
            {
                return;
            }

            if (originalSource is DataGridColumnHeader dataGridColumnHeader)
            {
                this.propertyName = dataGridColumnHeader.Column.Header.ToString();

                // The "See details" column cannot be grouped, so it gets no menu.
                if (this.propertyName == "See details")
                {
                    return;
                }

                var menu = new ContextMenu();

                MenuItem groupItem = new MenuItem
                {
                    Header = string.Format(SeltaDex.Properties.Resources.contextMenuItemGroupBy, this.propertyName),
                };

                groupItem.Click += this.MenuItem_Click;
                menu.Items.Add(groupItem);
                // A new one-item menu replaces the header's context menu on every right-click. The
                // grouping column is stored in propertyName right away, before the menu item is
                // chosen.
                dataGridColumnHeader.ContextMenu = menu;
            }
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            this.Sort();
        }

        /// <summary>
        /// Regroups the records by the column named in propertyName and appends one summary record
        /// per group. Summary rows from the previous grouping are removed first so they do not end
        /// up inside the new groups. Only one grouping is ever active, because the old group
        /// description is cleared.
        /// </summary>
        private void Sort()
        {
            foreach (var sumRecord in this.summaryRecords)
            {
                this.model.Records.Remove(sumRecord);
            }

            this.model.Records.GroupDescriptions.Clear();
            // The converter receives the column name and computes each record's group key from its
            // Properties collection.
            var groupDescription = new PropertyGroupDescription("Properties", new ResulGroupValueConverter(this.propertyName));

            this.model.Records.GroupDescriptions.Add(groupDescription);

            this.summaryRecords.Clear();

            foreach (CollectionViewGroup item in this.model.Records.Groups)
            {
                // Summary records start with no properties and are filled from the properties of
                // their group's members.
                Record sumRecord = new Record(string.Empty, string.Empty, -1, -1, true, false, new Property[0])
                {
                    IsSummary = true,
                };

                foreach (Record groupRecord in item.Items)
                {
                    foreach (Property property in groupRecord.Properties)
                    {
                        this.AddPropertyToSummRecord(sumRecord, property);
                    }
                }

                this.summaryRecords.Add(sumRecord);
            }

            foreach (Record item in this.summaryRecords)
            {
                // The summary records are added through AddNewItem and then CommitNew, which
                // places them in the view and therefore under its grouping and the IsSummary sort.
                this.model.Records.AddNewItem(item);
            }

            this.model.Records.CommitNew();

            // The grouping column is hidden because its value is already shown by the summary
            // rows; every other column is made visible again.
            foreach (DataGridColumn column in this.dataGrid.Columns)
            {
                if (column.Header.ToString() == this.propertyName)
                {
                    column.Visibility = Visibility.Hidden;
                }
                else
                {
                    column.Visibility = System.Windows.Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Builds up the summary record's properties as each member property is visited. For "tons
        /// CO₂e" and "% of total" marked UseInSummary, the first occurrence copies the value and
        /// later occurrences add to ValueAsDouble; for example, members with 2.0 and 3.5 tons give
        /// 5.5, shown through textSumFormat. If the grouping column is one of these two, nothing is
        /// added up and the copied value is kept. Every other property is added once, marked
        /// IsSummary, and holds the group's value only for the grouping column; it is empty
        /// otherwise.
        /// </summary>
        private void AddPropertyToSummRecord(Record sumRecord, Property property)
        {
            if (property.UseInSummary)
            {
                if (property.Name.Equals("tons CO₂e") || property.Name.Equals("% of total"))
                {
                    var summaryProperty = sumRecord.Properties.FirstOrDefault(p => p.Name == property.Name);

                    if (summaryProperty == null)
                    {
                        summaryProperty = new Property(property.Name, property.Value);
                        sumRecord.Properties.Add(summaryProperty);
                    }
                    else if (this.propertyName != property.Name)
                    {
                        summaryProperty.ValueAsDouble += property.ValueAsDouble;
                    }

                    // When grouping by this column, the value copied from the first member is left
                    // as it is and not reformatted as a sum.
                    if (this.propertyName == property.Name)
                    {
                        return;
                    }

                    summaryProperty.Value = string.Format(SeltaDex.Properties.Resources.textSumFormat, summaryProperty.ValueAsDouble);
                    return;
                }
            }

            if (sumRecord.Properties.FirstOrDefault(p => p.Name == property.Name) == null)
            {
                sumRecord.Properties.Add(new Property(property.Name, this.propertyName == property.Name ? property.Value : string.Empty)
                {
                    IsSummary = true,
                });
            }
        }

        private void GroupResultsByCategoryButton_Click(object sender, RoutedEventArgs e)
        {
            if (!this.dataGrid.Columns.Any())
            {
                return;
            }

            // Grouping by category needs a column whose header is "Belongs to Class"; without one,
            // the button does nothing.
            var categoryColumn = this.dataGrid.Columns.FirstOrDefault(col => col.Header.ToString().Equals("Belongs to Class"));

            if (categoryColumn == null)
            {
                return;
            }

            this.propertyName = categoryColumn.Header.ToString();
            this.Sort();
        }

        private void GroupResultsByMaterialButton_Click(object sender, RoutedEventArgs e)
        {
            if (!this.dataGrid.Columns.Any())
            {
                return;
            }

            // The first generated column is taken to be the material column.
            this.propertyName = this.dataGrid.Columns.First().Header.ToString();
            this.Sort();
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // The model is null when the view was built with no records, so the isolation reset is
            // skipped then. OnGetResults is raised in either case.
            if (this.model != null)
            {
                if (!this.model.IsIsolate)
                {
                    this.model.ResetIsolationAction();
                }
            }

            this.OnGetResults?.Invoke(this, new ExecuteEventArgs());
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
        }

        private void cbFilterIntensity_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Choosing a value from one filter's open drop-down clears the other filter, so only
            // one filter appears selected at a time.
            if (this.IsComboBoxDropDownOpen(e))
            {
                this.cbFilterImpcats.SelectedIndex = -1;
            }

            this.selectedFilter = "cbFilterIntensity";
        }

        private void cbFilterImpcats_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.IsComboBoxDropDownOpen(e))
            {
                this.cbFilterIntensity.SelectedIndex = -1;
            }

            this.selectedFilter = "cbFilterImpcats";
        }

        /// <summary>
        /// Reports whether the change came from a combo box that still has its drop-down open,
        /// meaning the user picked the value directly rather than the code setting it.
        /// </summary>
        private bool IsComboBoxDropDownOpen(SelectionChangedEventArgs e)
        {
            if (e.Source is ComboBox comboBox)
            {
                return comboBox.IsDropDownOpen;
            }

            return false;
        }
    }
}
