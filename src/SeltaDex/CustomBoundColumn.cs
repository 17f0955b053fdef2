/*
 * A DataGrid column that draws each cell through a DataTemplate named by TemplateName and binds
 * the template's content to the column's binding path on the row item. Editing shows the same
 * element.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace SeltaDex
{
    public class CustomBoundColumn : DataGridBoundColumn
    {
        public string TemplateName { get; set; }


        protected override FrameworkElement GenerateElement(System.Windows.Controls.DataGridCell cell, object dataItem)
        {
            // Only the path is copied, with the row item as the explicit source. The column's
            // Binding must be a Binding for the cast to succeed.
            Binding b = new Binding(((System.Windows.Data.Binding)Binding).Path.Path) { Source = dataItem };

            ContentControl cc = new ContentControl();

            // FindResource throws if the key is not found in the cell's resource chain.
            cc.ContentTemplate = (DataTemplate)cell.FindResource(TemplateName);
            cc.SetBinding(ContentControl.ContentProperty, b);
            return cc;
        }

        protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem)
        {
            return GenerateElement(cell, dataItem);
        }
    }
}
