/*
 * A Revit external command opens a material dialog and wires its events, then handles them while
 * the dialog is open. Two handlers gather material quantities from the host and linked models and
 * write them to a spreadsheet. One uploads that file for browser viewing; the other uploads it,
 * reads back calculation results and lists them in the dialog. Other callbacks isolate elements by
 * material, open material detail pages, log in and check the stored user. Execute must run first:
 * it sets the document, dialog and plugin-version fields that every handler reads.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObdaTo.Helpers;
using MaterialBase;
using MaterialExport.AddinPanel;
using SeltaDex;
using SeltaDex.Models;
using SeltaDex.Utilities;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace ObdaTo
{
    /// <summary>
    /// Reads single settings from the app.config file that sits beside the executing assembly, not
    /// from the host process's own configuration.
    /// </summary>
    public static class readConfig
    {
        /// <summary>
        /// The file is reopened on every call. Any failure, including a missing file or a key
        /// absent from appSettings (the indexer then returns null), yields an empty string, so
        /// callers' messages simply show no configured text.
        /// </summary>
        public static string getConfigByKey(string key)
        {
            try
            {
                string fname = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\app.config";
                ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
                fileMap.ExeConfigFilename = fname;
                // ConfigurationUserLevel.None opens only the mapped file, with no per-user
                // overrides layered on top.
                System.Configuration.Configuration mainConfig= ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
                return mainConfig.AppSettings.Settings[key].Value;
            }
            catch
            {
                return "";
            }
        }
    }

    /// <summary>
    /// With manual transaction mode Revit opens no transaction for this command, so any model
    /// change must open its own.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class SettingsCommand : IExternalCommand
    {
        /// <summary>
        /// Created in Execute and used by every handler for progress, results and as owner of the
        /// browser windows.
        /// </summary>
        private MainDialog mainDialog;
        private Autodesk.Revit.ApplicationServices.Application application;
        private Document document;
        private UIDocument uiDocument;
        /// <summary>
        /// True while a highlight is applied, so closing the dialog knows whether the view must be
        /// reset.
        /// </summary>
        private bool isElementsIsolated;
        /// <summary>
        /// File version read in Execute and sent with every upload, results and link request.
        /// </summary>
        private string pluginVersion;

        /// <summary>
        /// Captures the active document, builds the dialog and blocks in ShowDialog until it
        /// closes; all real work happens in the event handlers it raises meanwhile.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uiApplication = commandData.Application;
            uiDocument = uiApplication.ActiveUIDocument;
            application = uiApplication.Application;
            document = uiDocument.Document;

            // Clears the shared RevitUtil instance before it is handed to the dialog, so the link
            // list is rebuilt for this document.
            RevitUtil.Instance.Clear();

            // The dialog gets the login, user check and link callbacks, plus a search provider and
            // the shared RevitUtil instance.
            mainDialog = new MainDialog(document, LoginAction, VarifyUser, new SearchProvider(), RevitUtil.Instance, LinkAction);
            // PathName is empty for a document that was never saved, so the title falls back to
            // document.Title; a saved "C:\p\Tower.rvt" shows as "Tower.rvt".
            var documentTitle = document.PathName;
            if (!string.IsNullOrEmpty(documentTitle))
                documentTitle = Path.GetFileName(documentTitle);
            else
                documentTitle = document.Title;
            // Version and build date come from the panel assembly when it is loaded, otherwise
            // from this assembly.
            var assembly = AssemblyHelpers.GetAssemblyByName("MaterialExportAddinPanel");
            if (assembly == null)
                assembly = Assembly.GetExecutingAssembly();
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(assembly.Location);
            pluginVersion = info.FileVersion;
            mainDialog.Title = $"SeltaDex Revit plugin version {pluginVersion}, build dated {AssemblyHelpers.GetLinkerTime(assembly).ToShortDateString()} - \"{documentTitle}\"";

            // Handlers are attached before ShowDialog because that call does not return until the
            // dialog closes.
            mainDialog.OnExecute += MainDialog_OnExecute;
            mainDialog.OnGetResults += MainDialog_OnGetResults;
            mainDialog.OnIsolateMaterial += MainDialog_OnIsolateMaterial;

            isElementsIsolated = false;
            mainDialog.ShowDialog();
            // Runs after the dialog closes so a highlight left on by the isolate handler is
            // cleared.
            UndoIsolation();

            return Result.Succeeded;
        }

        private void UndoIsolation()
        {
            if (isElementsIsolated)
                HighlightUtils.ResetHighlight(uiDocument);
        }

        /// <summary>
        /// Isolates the elements of one category and material in the host model, or removes the
        /// isolation when e.Isolate is false.
        /// </summary>
        private void MainDialog_OnIsolateMaterial(object sender, IsolateMaterialEventArgs e)
        {
            if (e.Isolate)
            {
                var linkDocument = RevitUtil.Instance.GetDocuments(document);

                // Keeps only link instances whose type id matches a child entry marked for use in
                // calculations.
                var usedLinks = DocumentHelper.GetLinkDocuments(document).Where(d => linkDocument.ChildsList().Any(l => l.UseInCalculations && l.RevitLinkType.IntegerValue == d.GetTypeId().IntegerValue));
                var elements = DocumentHelper.GetElemets(document, e.CategotylId, e.MaterialId).ToList();
                // Checks whether any of those links is loaded (GetLinkDocument is not null) and
                // holds matching elements.
                var haveLinkWitElements = usedLinks.Any(l => l.GetLinkDocument() != null && DocumentHelper.GetElemets(l.GetLinkDocument(), e.CategotylId, e.MaterialId).Any());
                // When only linked models hold the material, highlighting is impossible: the view
                // is reset and e.Canceled tells the dialog the request was refused.
                if (!elements.Any() && haveLinkWitElements)
                {
                    MessageBox.Show(Properties.Resources.warningNotPossibleToIsolateMaterialOfLinkedModel, Properties.Resources.mssgBxTitle, MessageBoxButton.OK);
                    HighlightUtils.ResetHighlight(uiDocument);
                    e.Canceled = true;
                    return;
                }

                // In the mixed case the host elements are still isolated, after a warning that
                // linked ones will not show.
                if (haveLinkWitElements)
                {
                    MessageBox.Show(Properties.Resources.warningMaterialOfLinkedModelWillNotBeDisplayed, Properties.Resources.mssgBxTitle, MessageBoxButton.OK);
                }

                HighlightUtils.HighlightElements("Materials", uiDocument, elements.ToList());
                // Set only after highlighting so UndoIsolation resets the view when the dialog
                // closes.
                isElementsIsolated = true;
            }
            else
            {
                HighlightUtils.ResetHighlight(uiDocument);
                isElementsIsolated = false;
            }
        }

        /// <summary>
        /// Exports the collected materials, uploads the spreadsheet, waits for results and turns
        /// them into dialog rows.
        /// </summary>
        private void MainDialog_OnGetResults(object sender, ExecuteEventArgs e)
        {
            // Everything below needs the main connection; otherwise only a message is shown.
            if (InternetConnection.ConnectMain())
            {
                // Analysing materials & Collecting materials data
                string fileName = PathHelpers.RemoveReservedCharacters(document.ProjectInformation.Name);
                List<MaterialInfo> materialsInfo = new List<MaterialInfo>();
                ExcelExport excelExport = new ExcelExport();
                MainDialog.ProgressModel.LabelText = Properties.Resources.prgrsBtTextUploading;
                mainDialog.ShowProgressBar();
                // Fills materialsInfo and returns the document's thickness unit, which is passed
                // on to the spreadsheet writer.
                UnitTypes thicknessUnitType = CollectMaterialsData(e, materialsInfo);

                // With an empty project name the file is named by the current time as
                // year_month_day_hour_minute_second.
                if (string.IsNullOrEmpty(fileName))
                    fileName = DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss");


                // Only included, non-required properties become extra columns. Processing
                // continues only when FillSheet returns exactly "success".
                if (excelExport.FillSheet(fileName, materialsInfo, application.VersionNumber.ToString(), e.Properties.Properties.Where(p => !p.IsRequered && p.Include).Select(p => p.Name), thicknessUnitType) == "success")
                {

                    MainDialog.ProgressModel.LabelText = Properties.Resources.prgrsBrTextlWaitingForResults;
                    // The upload path is rebuilt from the same file name under the roaming AppData
                    // add-ins folder for this Revit version.
                    string targetPath = System.Environment.ExpandEnvironmentVariables("%Appdata%") + "\\Autodesk\\Revit\\Addins\\" + application.VersionNumber.ToString() + "\\SeltaDex\\" + fileName + ".xlsx";
                    HttpTask.CallFileUpload(targetPath, true, pluginVersion);
                    // A null stream means no results, so nothing is shown but the progress bar is
                    // still hidden below.
                    Stream stream = HttpTask.GetResultsHttpTask(targetPath, fileName + ".xlsx", application.VersionNumber.ToString(), pluginVersion);
                    if(stream != null)
                    {
                        IEnumerable<CalculationResult> results = new ExcelImport().GetCalculationResults(stream);

                        List<Record> records = new List<Record>();
                        // Tracks (material, class, thickness-valid) groups already turned into
                        // rows. Several MaterialInfo entries for, say, "Concrete" in one class
                        // with valid thickness yield one group.
                        List<Tuple<string, string,bool>> calculatedMaterials = new List<Tuple<string, string, bool>>();
                        foreach (MaterialInfo material in materialsInfo)
                        {
                            // Grouping compares names case-sensitively, while results are matched
                            // case-insensitively on the next lines.
                            if (calculatedMaterials.Any(m => m.Item1 == material.Material && m.Item2 == material.Class && m.Item3 == material.IsValidThickness))
                                continue;

                            calculatedMaterials.Add(new Tuple<string, string,bool>(material.Material, material.Class,material.IsValidThickness));
                            IEnumerable<CalculationResult> calculatedMaterial = results.Where(r => string.Compare(r.IFCMaterial, material.Material, true) == 0 && string.Compare(r.Class, material.Class, true) == 0 && r.IsValidThickness == material.IsValidThickness);
                            var calculatedMatetialFirst = calculatedMaterial.FirstOrDefault();

                            // No matching result, or a first result marked IGNORED, gives one
                            // placeholder row of "-" values, with the warning from that first
                            // result when there is one.
                            if (!calculatedMaterial.Any() || (calculatedMatetialFirst != null && calculatedMatetialFirst.ResultStatus.Equals("IGNORED")))
                            {
                                // Placeholder rows have empty id and label and the flag false, so
                                // they carry no details link.
                                Record record = new Record(string.Empty, string.Empty, material.MaterialId,material.CategorylId, false, material.IsValidThickness);
                                record.Properties.Add(new Property("Material", material.Material));
                                record.Properties.Add(new Property("Belongs to Class", material.Class));
                                record.Properties.Add(new Property("tons CO₂e", "-"));
                                record.Properties.Add(new Property("kg CO₂e/m³", "-"));
                                record.Properties.Add(new Property("% of total", "-"));
                                record.Properties.Add(new Property("Carbon Intensity quintile (1-highest)", "-"));
                                record.Properties.Add(new Property("Carbon Impact quintile (1-highest)", "-"));
                                record.Properties.Add(new Property("Warning", calculatedMatetialFirst==null? "-": calculatedMatetialFirst.Warning));
                                records.Add(record);
                            }
                            else 
                            {
                                // Every matching result becomes its own row, carrying the ids of
                                // the first MaterialInfo of the group.
                                foreach (CalculationResult materialData in calculatedMaterial)
                                {
                                    Record record = new Record(materialData.IdData, materialData.DataLabel, material.MaterialId, material.CategorylId,true, materialData.IsValidThickness);
                                    record.Properties.Add(new Property("Material", materialData.IFCMaterial));
                                    record.Properties.Add(new Property("Belongs to Class", materialData.Class));
                                    // ResultAbsolute is divided by 1000 for tons: 12345 gives
                                    // 12.345, shown as 12.3.
                                    record.Properties.Add(new Property("tons CO₂e", Math.Round(materialData.ResultAbsolute / 1000, 1)));
                                    record.Properties.Add(new Property("kg CO₂e/m³", Math.Round(materialData.ResultByVolume, 1)));
                                    record.Properties.Add(new Property("% of total", Math.Round(materialData.PercentOfTotal, 1)));
                                    // Quintiles are rounded to whole numbers.
                                    record.Properties.Add(new Property("Carbon Intensity quintile (1-highest)", Math.Round(materialData.IntensityQuintile)));
                                    record.Properties.Add(new Property("Carbon Impact quintile (1-highest)", Math.Round(materialData.AbsoluteShareQuintile)));
                                    record.Properties.Add(new Property("Warning", materialData.Warning));
                                    records.Add(record);
                                }
                            }
                        }


                        mainDialog.ShowResults(records, LinkAction);
                    }
                }

                // Hidden both after results are shown and when the export or download failed.
                mainDialog.HideProgressBar();

            }
            else
            {
                TaskDialog.Show("SeltaDex", Properties.Resources.mssgNoInternateConnection);
            }
        }

        /// <summary>
        /// Opens a material's detail page in a modal browser window owned by the dialog, after
        /// checking both the main and the detail-page connection.
        /// </summary>
        private void LinkAction(string label, string id)
        {
            if (InternetConnection.ConnectMain())
            {
                if (InternetConnection.CheckForInternetConnection("material_details"))
                {
                    var window = new BrowserWindow()
                    {
                        Owner = mainDialog,
                        IsManipulationEnabled = false,
                        Title = label
                    };
                    window.Navigate(HttpTask.GetMaterialLink(id, pluginVersion));
                    window.ShowDialog();
                }
                else
                {
                    // The message names the configured URL, or shows it empty when the key is
                    // missing.
                    TaskDialog.Show("SeltaDex", "no connection to url: " + readConfig.getConfigByKey("material_details"));
                }
            }
            else
            {
                TaskDialog.Show("SeltaDex", Properties.Resources.mssgNoInternateConnection);
            }           
        }

        /// <summary>
        /// Collects materials, writes the spreadsheet and sends it for browser viewing, with no
        /// result import.
        /// </summary>
        private void MainDialog_OnExecute(object sender, ExecuteEventArgs e)
        {
            List<MaterialInfo> materialsInfo = new List<MaterialInfo>();
            ProjectInfo projectInfo = document.ProjectInformation;
            //Analysing materials & Collections materials data
            MainDialog.ProgressModel.LabelText = Properties.Resources.prgrsBtTextUploading;
            mainDialog.ShowProgressBar();
            UnitTypes thicknessUnitType = CollectMaterialsData(e, materialsInfo);

            // Creating Excel file
            ExcelExport excelExport = new ExcelExport();
            string fileName = PathHelpers.RemoveReservedCharacters(projectInfo.Name);
            if (string.IsNullOrEmpty(fileName))
                fileName = DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss");

            // Writing and sending happen only when at least one material was collected; the
            // connection is checked only after the file exists.
            if (materialsInfo.Count > 0)
            {
                string createExcelResult = excelExport.FillSheet(fileName, materialsInfo, application.VersionNumber.ToString(), e.Properties.Properties.Where(p => !p.IsRequered && p.Include).Select(p => p.Name), thicknessUnitType);
                if (createExcelResult == "success")
                {
                    if (InternetConnection.ConnectMain())
                    {
                        if (InternetConnection.CheckForInternetConnection("browser_url"))
                        {
                            string targetPath = System.Environment.ExpandEnvironmentVariables("%Appdata%") + "\\Autodesk\\Revit\\Addins\\" + application.VersionNumber.ToString() + "\\SeltaDex\\" + fileName + ".xlsx";
                            // A file over 16 MiB shows the configured size message.
                            if(!checkFileSize(targetPath))
                            {
                                TaskDialog.Show("SeltaDex", readConfig.getConfigByKey("err_excelsize"));
                            }
                            // Any value other than "success" is treated as error text and shown in
                            // a dialog.
                            string result = HttpTask.startHttpTask(targetPath, fileName + ".xlsx", application.VersionNumber.ToString(), pluginVersion);
                            if (result != "success")
                            {
                                TaskDialog dialog = new TaskDialog("Failed to Automatically Send Data");
                                dialog.MainContent = result;
                                dialog.Show();
                            }
                        }
                        else
                        {
                            TaskDialog.Show("SeltaDex", "no connection to url: " + readConfig.getConfigByKey("browser_url"));
                        }
                    }
                    else
                    {
                        TaskDialog.Show("SeltaDex", Properties.Resources.mssgNoInternateConnection);
                    }
                }
                else
                {
                    TaskDialog.Show("SeltaDex", readConfig.getConfigByKey("err_excel") + " " + createExcelResult);
                }
            }
            else
            {
                TaskDialog.Show("SeltaDex", readConfig.getConfigByKey("err_nomaterialfound"));
            }

            mainDialog.HideProgressBar();
        }

        /// <summary>
        /// Walks every included category's elements in the host and its linked documents and
        /// appends one MaterialInfo per included material use, merging count-unit materials per
        /// category. Progress advances as it goes.
        /// </summary>
        private UnitTypes CollectMaterialsData(ExecuteEventArgs e, List<MaterialInfo> materialsInfo)
        {
            MainDialog.ProgressModel.Value = 0;
            double prgrsPrcnt = 0;
            // The zero-thickness setting is read from the first material only; an empty list means
            // false.
            var onlyNotZeroThicknessMaterial = e.Materials.Materials.Any() ? e.Materials.Materials.FirstOrDefault().SkipAllZeroThicken : false;

            IEnumerable<MaterialModel> materials = null;
            if (!onlyNotZeroThicknessMaterial)
                materials= e.Materials.Materials.Where(m => m.Category.Include && m.Unit != SeltaDex.Enumerations.Units.skip);
            else
                materials = e.Materials.Materials.Where(m => m.Category.Include && m.Unit != SeltaDex.Enumerations.Units.skip && m.Count>0);
               
            // Progress step is 100 divided by the total count: counts 3 and 5 give 12.5 per
            // matched use, reaching 100 after 8. A total of 0 gives positive infinity under double
            // division, with no exception.
            double prgrssDelta = 100.00 / materials.Sum(m => m.Count);
            UnitTypes thicknessUnitType = SeltaDex.Utilities.UnitUtils.GetThicknessUnitType(document);

            foreach (var category in e.Categories.Categories.Where(c => c.Include))
            {
                // Elements come from the host and the documents RevitUtil lists for it, so some
                // may belong to linked models.
                var elementsByCategory = DocumentHelper.GetElemets(document, RevitUtil.Instance.GetDocuments(document), category.BuiltInCategory);

                // Recreated per category, so count-unit materials merge only within one category.
                var quantityDict = new Dictionary<MaterialModel, MaterialInfo>();
                foreach (var element in elementsByCategory.ToList())
                {
                    // Passing false excludes paint materials and keeps only the element's own
                    // material ids.
                    foreach (var id in element.GetMaterialIds(false))
                    {
                        // element.Document, not the host document, so materials of linked elements
                        // resolve in their own model.
                        var material = DocumentHelper.GetMaterial(element.Document, id);
                        if (material == null)
                            continue;

                        MaterialModel materialModel = null;
                        // A model matches on category, material id and name, and on listing this
                        // element in Elements, or in ElementsHasThickness when zero-thickness uses
                        // are skipped.
                        if (!onlyNotZeroThicknessMaterial)
                            materialModel = materials.FirstOrDefault(m => m.Category == category && m.Id == id.IntegerValue && m.Name == material.Name && m.Elements.Any(el => el.Id.IntegerValue == element.Id.IntegerValue));
                        else
                            materialModel = materials.FirstOrDefault(m => m.Category == category && m.Id == id.IntegerValue && m.Name == material.Name &&  m.ElementsHasThickness.Any(el => el.Id.IntegerValue == element.Id.IntegerValue));

                        if (materialModel == null)
                            continue;

                        // Progress advances for excluded models too, so the total still adds up;
                        // the bar value is set only for included ones.
                        prgrsPrcnt += prgrssDelta;
                        if (materialModel.Include)
                        {
                            MainDialog.ProgressModel.Value = (int)prgrsPrcnt;
                            // Property values and thickness for this element and material use come
                            // from MaterialUtils.GetMaterialInformation, using the document's
                            // thickness unit.
                            IEnumerable<MaterialInfo> materialInfo = MaterialUtils.GetMaterialInformation(material, element, e.Properties.Properties, materialModel, thicknessUnitType);
                            // Counted materials are merged into one MaterialInfo per material
                            // model within a category, summing area, volume and quantity;
                            // thickness is zeroed because a summed row has no single thickness.
                            if (materialInfo.Any() && materialModel.Unit == SeltaDex.Enumerations.Units.count)
                            {
                                MaterialInfo countMaterialInfo = null;

                                // The first entry is reused as the running total and added to the
                                // output list by reference, so later += updates reach that list
                                // item. An element giving areas 1.5 and 2.0 sets Area 3.5 and
                                // Quantity 2; a later one with area 1 makes 4.5 and 3.
                                if (!quantityDict.ContainsKey(materialModel))
                                {
                                    countMaterialInfo = materialInfo.First();
                                    quantityDict.Add(materialModel, countMaterialInfo);
                                    countMaterialInfo.Area = materialInfo.Sum(m => m.Area);
                                    countMaterialInfo.Volume = materialInfo.Sum(m => m.Volume);
                                    countMaterialInfo.Thikness = 0;
                                    materialsInfo.Add(countMaterialInfo);
                                    countMaterialInfo.Quantity = materialInfo.Count();
                                }
                                else
                                {
                                    countMaterialInfo = quantityDict[materialModel];
                                    countMaterialInfo.Area += materialInfo.Sum(m => m.Area);
                                    countMaterialInfo.Volume += materialInfo.Sum(m => m.Volume);
                                    countMaterialInfo.Quantity += materialInfo.Count();
                                }
                            }
                            else
                            {
                                // Other units keep one entry per element and material use.
                                materialsInfo.AddRange(materialInfo);
                            }
                        }
                    }
                }
            }

            return thicknessUnitType;
        }

        /// <summary>
        /// Returns false for files larger than 16 MiB. Exactly 16777216 bytes gives 16.0, which is
        /// not greater than 16, so it passes. FileInfo.Length throws when the file does not exist.
        /// </summary>
        public bool checkFileSize(string filePath)
        {
            var fileInfo = new FileInfo(filePath);
            if ((double)fileInfo.Length / 1024 / 1024 > 16)
                return false;             
            return true;
        }
        /// <summary>
        /// An empty login skips the network entirely. Any path that leaves user null clears the
        /// stored key, sets expiry to DateTime.MinValue, saves the settings and returns an empty
        /// name.
        /// </summary>
        private string LoginAction(string login, string password)
        {

            User user = null;
            if (!string.IsNullOrEmpty(login))
            {
                if (InternetConnection.ConnectMain())
                {
                    if (InternetConnection.CheckForInternetConnection("app_url"))
                    {
                        user = HttpTask.Login(login, password);
                        
                    }
                    else
                    {
                        TaskDialog.Show("SeltaDex", "no connection to url: " + readConfig.getConfigByKey("app_url"));
                    }
                    
                }
                else
                {
                    TaskDialog.Show("SeltaDex", Properties.Resources.mssgNoInternateConnection);
                }
                
            }

            if (user == null)
            {
                Properties.Settings.Default.key = string.Empty;
                Properties.Settings.Default.expired = DateTime.MinValue;
                Properties.Settings.Default.Save();
                return string.Empty;
            }

            // Only a successful login saves the user, and its name is returned.
            user.Save();

            return user.UserName;
        }

        /// <summary>
        /// A stored user counts as authorized only with a non-empty token and an expiry later than
        /// the current local time.
        /// </summary>
        private UserModel VarifyUser()
        {
            User user = new User();
            user.Load();
            return new UserModel() { UserName = user.UserName, IsAuthorized = !string.IsNullOrEmpty(user.Token) && user.ExpiredDateTime > DateTime.Now };
        }
    }
}
