/*
 * Collects Revit elements by category, and optionally by material, from a host document and from
 * the linked documents selected for calculation, and resolves names and materials by id. The
 * link-aware overloads find RevitLinkInstance elements through GetLinkDocuments and keep those
 * whose type matches a flagged child of the LinkDocument. They then run the same per-document
 * filter on the host and on each loaded link and concatenate the results. Elements from different
 * documents share one list, so an id alone does not tell host elements from linked ones.
 */
namespace ObdaTo
{
    using System.Collections.Generic;
    using Autodesk.Revit.DB;
    using System.Linq;
    using System;
    using SeltaDex;

    internal static class DocumentHelper
    {
        /// <summary>
        /// Result order is host elements first, then each selected link's elements in the order the
        /// collector returned the link instances.
        /// </summary>
        public static IEnumerable<Element> GetElemets(Document document, LinkDocument linkDocument, BuiltInCategory category)
        {
            if (document == null)
            {
                throw new ArgumentNullException("document is null");
            }

            // An instance is kept when any child entry has UseInCalculations set and its
            // RevitLinkType integer equals the instance's type id; several instances of one linked
            // file are each kept, so that file's elements are added once per instance.
            IEnumerable<RevitLinkInstance> revitLinks = GetLinkDocuments(document)
                .Where(d => linkDocument.ChildsList()
                    .Any(l => l.UseInCalculations && l.RevitLinkType.IntegerValue == d.GetTypeId().IntegerValue));

            List<Element> elements = GetElemets(document, category).ToList();
            foreach (var revitLink in revitLinks)
            {
                Document linkedDocument = revitLink.GetLinkDocument();
                // GetLinkDocument returns null for an unloaded link, which is skipped instead of
                // failing the whole collection.
                if (linkedDocument != null)
                {
                    elements.AddRange(GetElemets(linkedDocument, category));
                }
            }

            return elements;
        }

        private static IEnumerable<Element> GetElemets(Document document, BuiltInCategory category)
        {
            if (document == null)
            {
                throw new ArgumentNullException("document is null");
            }

            // Scans every non-type element and compares category ids as integers, so a
            // BuiltInCategory such as OST_Walls matches by its enum value; elements without a
            // category are dropped before the comparison.
            return new FilteredElementCollector(document)
                .WhereElementIsNotElementType().ToElements()
                .Where(element => element.Category != null
                && (int)category == element.Category.Id.IntegerValue);
        }

        public static IEnumerable<Element> GetElemets(Document document, LinkDocument linkDocument, BuiltInCategory category, int materialId)
        {
            if (document == null)
            {
                throw new ArgumentNullException("document is null");
            }

            IEnumerable<RevitLinkInstance> revitLinks = GetLinkDocuments(document)
                .Where(d => linkDocument.ChildsList()
                    .Any(l => l.UseInCalculations && l.RevitLinkType.IntegerValue == d.GetTypeId().IntegerValue));

            List<Element> elements = GetElemets(document, category, materialId).ToList();
            foreach (var revitLink in revitLinks)
            {
                Document linkedDocument = revitLink.GetLinkDocument();
                if (linkedDocument != null)
                {
                    elements.AddRange(GetElemets(linkedDocument, category, materialId));
                }
            }

            return elements;
        }

        public static IEnumerable<Element> GetElemets(Document document, BuiltInCategory category, int materialId)
        {
            if (document == null)
            {
                throw new ArgumentNullException("document is null");
            }

            return new FilteredElementCollector(document)
                .WhereElementIsNotElementType().ToElements()
                .Where(element => element.Category != null 
                && (int)category == element.Category.Id.IntegerValue
                && element.GetMaterialIds(false).Any(m=>m.IntegerValue == materialId));
        }

        /// <summary>
        /// Unlike the single-value overloads, this one searches one document only and matches any
        /// listed category together with any listed material; a null or empty list on either side
        /// yields no elements, not all of them.
        /// </summary>
        public static IEnumerable<Element> GetElemets(Document document, ICollection<int> categories, ICollection<int> materialId)
        {
            if (document == null)
            {
                throw new ArgumentNullException("document is null");
            }

            IList<Element> elements = new FilteredElementCollector(document)
                .WhereElementIsNotElementType().ToElements();

            return elements.Where(element =>
            {
                if (element.Category != null
                && IsExistsInCategories(categories, element.Category.Id.IntegerValue))
                {
                    List<int> materialIds = element.GetMaterialIds(false).Select(val => val.IntegerValue).ToList();
                    if (IsExistsInMaterialsIds(materialId, materialIds))
                    {
                        return true;
                    }
                }

                return false;
            }).ToList();
        }

        public static bool IsExistsInCategories(ICollection<int> categories, int categoryId)
        {
            if (categories == null || !categories.Any())
            {
                return false;
            }

            return categories.Any(c => c == categoryId);
        }

        public static bool IsExistsInMaterialsIds(ICollection<int> materialsIds, ICollection<int> elementsIds)
        {
            if (materialsIds == null || !materialsIds.Any() 
                || elementsIds == null || !elementsIds.Any())
            {
                return false;
            }

            // Example: listed ids {12, 40} against element ids {40, 77} intersect at 40, so the
            // result is true.
            return materialsIds.Intersect(elementsIds).Any();
        }

        /// <summary>
        /// Returns null for a null id or the invalid id -1, but an empty string when the id is
        /// valid yet names nothing in this document, so callers can tell the two cases apart.
        /// </summary>
        public static string GetElementName(this Document document, ElementId elementId)
        {
            if (elementId == null || elementId.IntegerValue == -1)
            {
                return null;
            }

            var element = document.GetElement(elementId);
            if (element == null)
            {
                return string.Empty;
            }

            return element.Name;
        }

        public static IEnumerable<RevitLinkInstance> GetLinkDocuments(Document document)
        {
            var collector = new FilteredElementCollector(document);
            return collector.OfCategory(BuiltInCategory.OST_RvtLinks).OfClass(typeof(RevitLinkInstance)).ToElements().OfType<RevitLinkInstance>();
        }

        /// <summary>
        /// Looks in the given document first, then in each of its loaded links in collector order,
        /// returning the first material with that id or null. The id is an integer in each link's own id space,
        /// so the same value can name different materials in different documents.
        /// </summary>
        public static Material GetMaterial(Document document, ElementId id)
        {
            var materail = document.GetElement(id) as Material;
            if (materail == null)
            {
                // OfType filters in LINQ rather than through OfClass, and only links whose
                // document is loaded are searched.
                var links = new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_RvtLinks).OfType<RevitLinkInstance>().Where(l => l.GetLinkDocument() != null);
                foreach (var link in links)
                {
                    materail = link.GetLinkDocument().GetElement(id) as Material;
                    if (materail != null)
                    {
                        break;
                    }
                }
            }

            return materail;
        }
    }
}
