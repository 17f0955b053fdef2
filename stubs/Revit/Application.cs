// Stand-in for the Revit API: the application, its creation methods and the UI entry points.
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        /// <summary>
        /// VersionNumber starts as a fixed value and can be set here, unlike Revit, where it is
        /// read-only and reports the running release.
        /// </summary>
        public string VersionNumber { get; set; } = "2020";

        public string SharedParametersFilename { get; set; }

        public Creation.Application Create { get; } = new Creation.Application();

        /// <summary>Null when no file is named or the named file does not exist.</summary>
        public DefinitionFile OpenSharedParameterFile() =>
            string.IsNullOrEmpty(SharedParametersFilename) || !File.Exists(SharedParametersFilename) ? null : new DefinitionFile(SharedParametersFilename);
    }
}

namespace Autodesk.Revit.Creation
{
    public class Application
    {
        public CategorySet NewCategorySet() => new CategorySet();

        public TypeBinding NewTypeBinding(CategorySet categories) => new TypeBinding { Categories = categories };
    }
}

namespace Autodesk.Revit.UI
{
    using System;
    using System.Windows.Media;

    public enum Result
    {
        Succeeded,
        Failed,
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);

        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class ElementSet : List<Element>
    {
    }

    /// <summary>What Revit hands a command: the application with the active document.</summary>
    public class ExternalCommandData
    {
        public ExternalCommandData(Document activeDocument)
        {
            Application = new UIApplication(activeDocument);
        }

        public UIApplication Application { get; }
    }

    public class UIApplication
    {
        internal UIApplication(Document activeDocument)
        {
            ActiveUIDocument = new UIDocument(activeDocument);
        }

        public UIDocument ActiveUIDocument { get; }

        public ApplicationServices.Application Application => ActiveUIDocument.Document.Application;
    }

    public class UIDocument
    {
        public UIDocument(Document document)
        {
            Document = document;
        }

        public Document Document { get; }

        public View ActiveView => Document.ActiveView;

        /// <summary>
        /// This does nothing here; in Revit it redraws the active view.
        /// </summary>
        public void RefreshActiveView()
        {
        }
    }

    /// <summary>Revit's ribbon: the panels that add-ins create, with their buttons.</summary>
    public class UIControlledApplication
    {
        private readonly List<RibbonPanel> panels = new List<RibbonPanel>();

        /// <summary>
        /// panelName is ignored here, so a repeated name gives a second panel; Revit throws when
        /// the add-in has already made a panel with that name.
        /// </summary>
        public RibbonPanel CreateRibbonPanel(string panelName)
        {
            var panel = new RibbonPanel();
            panels.Add(panel);
            return panel;
        }
    }

    public class RibbonPanel
    {
        private readonly List<PushButtonData> items = new List<PushButtonData>();

        internal RibbonPanel()
        {
        }

        public void AddItem(PushButtonData item) => items.Add(item);
    }

    public enum ContextualHelpType
    {
        Url,
    }

    public class ContextualHelp
    {
        private readonly string helpPath;

        public ContextualHelp(ContextualHelpType helpType, string helpPath)
        {
            this.helpPath = helpPath;
        }
    }

    /// <summary>A button that runs the command class className from the assembly assemblyName.</summary>
    public class PushButtonData
    {
        private readonly string assemblyName;
        private readonly string className;
        private ContextualHelp contextualHelp;

        /// <summary>
        /// name and text are dropped here; Revit keeps them as the button's internal name and its
        /// label.
        /// </summary>
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            this.assemblyName = assemblyName;
            this.className = className;
        }

        public ImageSource Image { get; set; }

        public ImageSource LargeImage { get; set; }

        public string ToolTip { get; set; }

        public void SetContextualHelp(ContextualHelp help) => contextualHelp = help;
    }

    /// <summary>Revit's message box: here it writes its title and text to standard output.</summary>
    public class TaskDialog
    {
        private readonly string title;

        public TaskDialog(string title)
        {
            this.title = title;
        }

        public string MainContent { get; set; }

        public static void Show(string title, string mainInstruction) => Console.WriteLine(title + ": " + mainInstruction);

        public void Show() => Show(title, MainContent);
    }
}
