namespace SeltaDex
{
    using System.Collections.Generic;
    using System.Linq;

    using Autodesk.Revit.DB;

    /// <summary>
    /// A model in the tree of linked models: the host at the root, its links below it.
    /// </summary>
    public class LinkDocument
    {
        public LinkDocument(string name, bool isLoaded)
        {
            this.Name = name;
            this.IsLoaded = isLoaded;
        }

        public string Name { get; }

        public bool IsLoaded { get; }

        public ElementId RevitLinkType { get; set; }

        /// <summary>
        /// Set from the tree of linked models; only the elements of links used in calculations are
        /// collected.
        /// </summary>
        public bool UseInCalculations { get; set; }

        public List<LinkDocument> LinkedDocuments { get; } = new List<LinkDocument>();

        /// <summary>
        /// Every document below this one, at any depth.
        /// </summary>
        public IEnumerable<LinkDocument> ChildsList()
        {
            return this.LinkedDocuments.SelectMany(d => new[] { d }.Concat(d.ChildsList())).ToList();
        }
    }
}
