/*
 * Reports success on Revit startup and shutdown without doing any work, so this application adds
 * nothing to the ribbon.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using ObdaTo;
using Autodesk.Revit.Attributes;



namespace MaterialExportAddinPanel
{
    class App : IExternalApplication
    {
        public Result OnStartup(UIControlledApplication application)
        {
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            return Result.Succeeded;
        }


    }
}
