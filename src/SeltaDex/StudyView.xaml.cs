/*
 * Shows a LinkDocument as a checkable tree. A view model built from the document supplies one
 * root, which is wrapped in a list as the data context. Undo unchecks the root, and Apply writes
 * the checks back through the view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SeltaDex.ViewModels;

namespace SeltaDex
{
    /// <summary>
    /// Interaction logic for StudyView.xaml
    /// </summary>
    internal partial class StudyView : UserControl
    {
        TreeViewVewModel viewModel;

        public StudyView(LinkDocument model)
        {
            this.viewModel = new TreeViewVewModel(model);
            this.DataContext = new System.Collections.Generic.List<TreeViewItemVewModel>()
                {
                    this.viewModel.Root
                };

            var root = this.viewModel.Root;

            this.CommandBindings.Add(new CommandBinding(ApplicationCommands.Undo, (sender, e)=>
                {
                    e.Handled = true;
                    root.IsChecked = false;
                    tree.Focus();
                },
                (sender, e) =>
                {
                    e.Handled = true;
                    // Undo is enabled when the root is checked or partly checked (null), and
                    // disabled only when it is false.
                    e.CanExecute = root.IsChecked != false;
                }));


            // The command handlers are added before InitializeComponent. They touch tree only when
            // they run, after it exists.
            InitializeComponent();
        }

        public void Apply()
        {
            // Puts the checks of the tree into the documents.
            viewModel.Apply();
        }
    }
}
