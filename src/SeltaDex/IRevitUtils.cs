/*
 * Declares the Revit-facing operations the add-in relies on. These cover reading phases,
 * categories and materials from a document and its linked documents, checking material thickness,
 * saving material models together with result records, and checking authorization. Category and
 * material collection take an optional phase id that defaults to null.
 */
namespace SeltaDex
{
    using System.Collections.Generic;

    using Autodesk.Revit.DB;

    using SeltaDex.Models;

    public interface IRevitUtils
    {
        bool HasThickness(MaterialModel materialModel, Document document);

        void ProcessMaterial(MaterialModel materialModel, Document document, bool useProjectThicknessUnit);

        LinkDocument GetDocuments(Document document);

        void Save(IEnumerable<MaterialModel> materialModels, IEnumerable<Record> result, Document document);

        void Clear();

        ICollection<Category> CollectCategories(Document document, LinkDocument linkDocument, ElementId phaseId = null);

        ICollection<MaterialModel> CollectMaterials(Document document, LinkDocument linkDocument, CategoryModel category, ElementId phaseId = null);

        void RefreshMaterials();

        bool IsAuthorized();

        bool CanIsolate(Document document);

        List<AdditionalRule> LoadSpecialRules(bool hasThickness);

        ICollection<PhaseModel> GetDocumentPhases(Document document);
    }
}
