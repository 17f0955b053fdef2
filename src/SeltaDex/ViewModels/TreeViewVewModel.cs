namespace SeltaDex.ViewModels
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;

    /// <summary>
    /// The tree of linked models with a check box a model.
    /// </summary>
    public class TreeViewVewModel
    {
        public TreeViewVewModel(LinkDocument linkDocument)
        {
            this.Root = new TreeViewItemVewModel(linkDocument, null);
        }

        public TreeViewItemVewModel Root { get; }

        /// <summary>
        /// Writes the checks into the documents: a checked or partly checked model is used in
        /// calculations.
        /// </summary>
        public void Apply()
        {
            this.Root.Apply();
        }
    }

    /// <summary>
    /// A three-state check: setting it checks or clears every child, and a parent shows checked
    /// when all its children are, cleared when none is and null otherwise.
    /// </summary>
    public class TreeViewItemVewModel : INotifyPropertyChanged
    {
        private readonly LinkDocument document;
        private readonly TreeViewItemVewModel parent;
        private bool? isChecked;

        public TreeViewItemVewModel(LinkDocument document, TreeViewItemVewModel parent)
        {
            this.document = document;
            this.parent = parent;
            this.Children = document.LinkedDocuments.Select(d => new TreeViewItemVewModel(d, this)).ToList();
            this.isChecked = this.Children.Any() ? this.FromChildren() : document.UseInCalculations;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name => this.document.Name;

        public List<TreeViewItemVewModel> Children { get; }

        public bool? IsChecked
        {
            get => this.isChecked;
            set
            {
                this.SetChecked(value);
                this.parent?.Update();
            }
        }

        internal void Apply()
        {
            this.document.UseInCalculations = this.isChecked != false;
            this.Children.ForEach(c => c.Apply());
        }

        private void SetChecked(bool? value)
        {
            if (value.HasValue)
            {
                this.Children.ForEach(c => c.SetChecked(value));
            }

            this.isChecked = value;
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.IsChecked)));
        }

        private void Update()
        {
            this.isChecked = this.FromChildren();
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.IsChecked)));
            this.parent?.Update();
        }

        private bool? FromChildren()
        {
            if (this.Children.All(c => c.isChecked == true))
            {
                return true;
            }

            return this.Children.All(c => c.isChecked == false) ? (bool?)false : null;
        }
    }
}
