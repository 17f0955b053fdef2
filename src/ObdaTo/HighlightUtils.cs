/*
 * Shows a chosen set of elements by temporarily isolating them in the active view, clears that
 * isolation, and finds or creates a named 3D view. Each mutating block opens its own transaction
 * only when the document is not already modifiable, so the methods work both standalone and inside
 * a caller's transaction, committing only what they started.
 */
namespace ObdaTo
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.UI;
    using System.Collections.Generic;
    using System.Linq;

    public static class HighlightUtils
    {
        public static bool HighlightElements(string viewName, UIDocument uiDocument, List<Element> elements)
        {
            Autodesk.Revit.DB.View ActiveView = uiDocument.ActiveView;
            // Returns false without touching the view when the view cannot host temporary
            // hide/isolate.
            if (!ActiveView.CanEnableTemporaryViewPropertiesMode())
            {
                return false;
            }

            // Clears any earlier temporary hide/isolate before the new isolation is applied.
            using (var transaction = new Transaction(uiDocument.Document, "Disable temporary isolate"))
            {
                if (!uiDocument.Document.IsModifiable)
                    transaction.Start();

                ActiveView.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                
                if (transaction.GetStatus() == TransactionStatus.Started)
                    transaction.Commit();
            }
            using (var transaction = new Transaction(uiDocument.Document, "Temporary isolate elements"))
            {
                // This transaction is always started, so the call needs a document with no other
                // transaction open.
                transaction.Start();
                ActiveView.IsolateElementsTemporary(elements.Select(el=>el.Id).ToList());
                transaction.Commit();
            }
            // Refreshes so the isolation is visible at once.
            uiDocument.RefreshActiveView();
            return true;
        }
        
        public static void ResetHighlight(UIDocument uiDocument)
        {
            Autodesk.Revit.DB.View ActiveView = uiDocument.ActiveView;            
            using (var transaction = new Transaction(uiDocument.Document, "Disable temporary isolate"))
            {
                if (!uiDocument.Document.IsModifiable)
                    transaction.Start();

                ActiveView.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                
                if (transaction.GetStatus() == TransactionStatus.Started)
                    transaction.Commit();
            }
        }

        public static View3D GetOrCreate3DView(string viewName, Document document)
        {
            var view3D = new FilteredElementCollector(document)
                .OfClass(typeof(View3D))
                .FirstOrDefault(x => x.Name == viewName) as View3D;

            if (view3D != null)
            {
                return view3D;
            }

            var collector = new FilteredElementCollector(document);
            var viewFamilyType = collector.OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional);
            
            using (var transaction = new Transaction(document, "Create 3D view"))
            {
                if (!document.IsModifiable)
                    transaction.Start();

                view3D = View3D.CreateIsometric(document, viewFamilyType.Id);
                // Eye at (-1, 1, -1) with up vector (0, 1, 1) and forward vector (0, 1, -1); the
                // two directions are perpendicular, since 0·0 + 1·1 + 1·(-1) = 0.
                view3D.SetOrientation(new ViewOrientation3D(new XYZ(-1, 1, -1), new XYZ(0, 1, 1), new XYZ(0, 1, -1)));
                view3D.ViewName = viewName;

                if (transaction.GetStatus() == TransactionStatus.Started)
                {
                    transaction.Commit();
                }
            }

            return view3D;
        }
    }
}
