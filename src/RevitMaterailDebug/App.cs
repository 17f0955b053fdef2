/*
 * Revit external application whose startup and shutdown hooks do nothing but report success, so
 * loading it registers nothing.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

namespace RevitMaterailDebug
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
