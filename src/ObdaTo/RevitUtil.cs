/*
 * Reads which materials the elements of a Revit model and its chosen linked models use, groups
 * them per category into material models with thickness, area, volume and count totals, and writes
 * the mapping results back as shared multiline parameters on element types. A single shared
 * instance caches the link tree built by GetDocuments. GetElements reads that tree's
 * UseInCalculations flags, so the tree must exist before categories and materials are collected,
 * and Clear forces a rebuild. Values written by Save are read back by ApplyParameters during
 * collection, keyed by material name. Downloaded resource and rule files are also refreshed and
 * parsed here.
 */
using Autodesk.Revit.DB;
using MaterialBase;
using Newtonsoft.Json;
using SeltaDex;
using System.Collections.Generic;
using System.Linq;
using SeltaDex.Models;
using ObdaTo.Helpers;
using SeltaDex.Utilities;
using SeltaDex.Enumerations;
using SeltaDex.Settings;
using System;
using System.Collections.Specialized;
using ObdaTo.Models;

namespace ObdaTo
{
    /// <summary>
    /// Implements IRevitUtils as one shared instance reached through Instance. The private
    /// constructor keeps callers from creating others, so the cached link tree in linkDocument is
    /// shared by every caller until Clear.
    /// </summary>
    internal class RevitUtil : IRevitUtils
    {
        /// <summary>
        /// Parameter name for material mapping.
        /// </summary>
        private const string MAPPING = "Mapping";

        /// <summary>
        /// Parameter name for material mapping URL.
        /// </summary>
        private const string MAPPING_URL = "Mapping URL";

        /// <summary>
        /// Parameter name for material mapping EPD number.
        /// </summary>
        private const string EPD_NUMBER = "EPD number";

        /// <summary>
        /// Parameter name for material additional specification.
        /// </summary>
        private const string ADDITIONAL_SPECIFICATION = "Additional specification";

        /// <summary>
        /// Parameter name for material additional specification value.
        /// </summary>
        private const string SPECIFICATION_VALUE = "Specification value";

        /// <summary>
        /// Parameter name for material solidity value.
        /// </summary>
        private const string SOLIDITY = "Solidity % Value";

        /// <summary>
        /// Parameter name for material tons CO2e.
        /// </summary>
        private const string TONS_CO2E = "Tons CO2e";

        /// <summary>
        /// Parameter name for material unit cost.
        /// </summary>
        private const string UNIT_COST = "Unit cost";

        /// <summary>
        /// Parameter name for material service life.
        /// </summary>
        private const string SERVICE_LIFE = "Service life";

        /// <summary>
        /// Parameter name for material OCLID.
        /// </summary>
        private const string OCLID = "OCLID";

        /// <summary>
        /// Parameter name for the material unit. It is written as the numeric value of the Units
        /// enumeration and read back only if that number is a defined member. It is the one entry
        /// created as not visible.
        /// </summary>
        private const string UNITS = "Unit";

        /// <summary>
        /// The compound structure parameters.
        /// </summary>
        private readonly Dictionary<string, ParameterDescripion> parametersCompound = new Dictionary<string, ParameterDescripion>()
        {
            { MAPPING, new ParameterDescripion() { Name = MAPPING, Guid = new System.Guid("A2884DC5-4038-4695-8E13-E2A12A77CAE0"), Description = MAPPING, ParameterType = ParameterType.MultilineText , UserModifiable = true, Visible = true} },
            { MAPPING_URL, new ParameterDescripion() { Name = MAPPING_URL, Guid = new System.Guid("C2884DC5-4038-4696-8E13-E2A12A77CAE0"), Description = MAPPING_URL, ParameterType = ParameterType.MultilineText , UserModifiable = true, Visible = true} },
            { EPD_NUMBER, new ParameterDescripion() { Name = EPD_NUMBER, Guid = new System.Guid("13B83B2D-849D-483F-98F0-AA1B5DF90390"), Description = EPD_NUMBER, ParameterType = ParameterType.MultilineText, UserModifiable = true, Visible = true} },
            { ADDITIONAL_SPECIFICATION, new ParameterDescripion() { Name = ADDITIONAL_SPECIFICATION, Guid = new System.Guid("E06A10E0-70DB-4AE3-97D9-862FFC9FB880"), Description = ADDITIONAL_SPECIFICATION, ParameterType = ParameterType.MultilineText, UserModifiable = false, Visible = true} },
            { SPECIFICATION_VALUE, new ParameterDescripion() { Name = SPECIFICATION_VALUE, Guid = new System.Guid("E06310E0-70DB-4AE3-9AD9-862FFC9FB688"), Description = SPECIFICATION_VALUE, ParameterType = ParameterType.MultilineText, UserModifiable = false, Visible = true} },
            { SOLIDITY, new ParameterDescripion() { Name = SOLIDITY, Guid = new System.Guid("48237446-90CC-45AC-9FD4-C03F8B74CFD0"), Description = SOLIDITY, ParameterType = ParameterType.MultilineText, UserModifiable = false, Visible = true} },
            { TONS_CO2E, new ParameterDescripion() { Name = TONS_CO2E, Guid = new System.Guid("49059D98-95F9-4EA9-9194-77B7AAD728E0"), Description = TONS_CO2E, ParameterType = ParameterType.MultilineText, UserModifiable = false, Visible = true} },
            { UNIT_COST, new ParameterDescripion() { Name = UNIT_COST, Guid = new System.Guid("19059D98-93F9-4EA9-9194-77B7AAD728E0"), Description = UNIT_COST, ParameterType = ParameterType.MultilineText, UserModifiable = false, Visible = true} },
            { SERVICE_LIFE, new ParameterDescripion() { Name = SERVICE_LIFE, Guid = new System.Guid("E54C190F-1ADE-4EC8-BD9E-9F597DA829D0"), Description = SERVICE_LIFE, ParameterType = ParameterType.MultilineText, UserModifiable = false, Visible = true} },
            { OCLID, new ParameterDescripion() { Name = OCLID, Guid = new System.Guid("242C21B9-4EE6-4BC8-BD7F-3E98B1835DD0"), Description = OCLID, ParameterType = ParameterType.MultilineText, UserModifiable = false, Visible = true} },
            { UNITS, new ParameterDescripion() { Name = UNITS, Guid = new System.Guid("542C25B9-4EE6-4BC8-BD5F-3E98B1835DD0"), Description = UNITS, ParameterType = ParameterType.MultilineText, UserModifiable = false, Visible = false} },
        };

        /// <summary>
        /// Created lazily by Instance on first access.
        /// </summary>
        private static RevitUtil instance;
        /// <summary>
        /// Root of the link tree built by GetDocuments; later calls reuse it until Clear sets it to
        /// null.
        /// </summary>
        private LinkDocument linkDocument;

        /// <summary>
        /// Initializes a new instance of the <see cref="RevitUtil"/> class.
        /// </summary>
        private RevitUtil()
        {
        }

        /// <summary>
        /// Gets the RevitUtil instance.
        /// </summary>
        public static RevitUtil Instance
        {
            // The first read creates the instance; every later read returns that same object.
            get
            {
                if (instance == null)
                {
                    instance = new RevitUtil();
                }

                return instance;
            }
        }

        /// <summary>
        /// Clear cache.
        /// </summary>
        public void Clear()
        {
            // Dropping the cached tree makes the next GetDocuments rebuild it from the document,
            // so links loaded, unloaded or added since then are picked up.
            linkDocument = null;
        }

        /// <summary>
        /// Calculates the thickness, area, volume and quantity of the material.
        /// </summary>
        /// <param name="materialModel">The material model.</param>
        /// <param name="document">The current document.</param>
        /// <param name="useProjectUnits">Whether the project units are used for the thickness.</param>
        public void ProcessMaterial(MaterialModel materialModel, Document document, bool useProjectUnits)
        {
            // Thickness is in millimetres unless project units are requested.
            UnitTypes thicknessUnitType = UnitTypes.MM;
            if (useProjectUnits)
            {
                // With project units, the helper's unit derived from the document replaces the
                // millimetre default.
                thicknessUnitType = SeltaDex.Utilities.UnitUtils.GetThicknessUnitType(document);
            }

            // Gathers every info returned for this material; for count-unit models it holds one
            // merged entry instead.
            List<MaterialInfo> materialInfos = new List<MaterialInfo>();
            List<Element> elements = materialModel.Elements;

            // Keyed by the model itself, so it never holds more than one entry: the merged info
            // for a count-unit model.
            Dictionary<MaterialModel, MaterialInfo> countMaterialInfos = new Dictionary<MaterialModel, MaterialInfo>();

            // The loop reads materialModel.Elements through a copy made by ToList.
            foreach (var element in elements.ToList())
            {
                // GetMaterialIds(false) leaves out paint materials, so only materials forming the
                // element's geometry or layers are matched.
                var materialIds = element.GetMaterialIds(false);

                foreach (ElementId materialId in materialIds)
                {
                    // Ids are compared as integers. The material is then loaded from the element's
                    // own document, which for a linked element is the link rather than the host.
                    if (materialId.IntegerValue == materialModel.Id)
                    {
                        Material revitMaterial = DocumentHelper.GetMaterial(element.Document, materialId);

                        if (revitMaterial != null)
                        {
                            var items = MaterialUtils.GetMaterialInformation(revitMaterial, element, null, materialModel, thicknessUnitType);

                            // For count-unit models all items collapse into one info whose
                            // Quantity counts the items. Example: a first element returning three
                            // items with areas 2, 2 and 1 gives one info with Area 5 and Quantity
                            // 3. A second element returning two items with areas 4 and 0 raises
                            // that to Area 9 and Quantity 5.
                            if (items.Any() && materialModel.Unit == SeltaDex.Enumerations.Units.count)
                            {
                                MaterialInfo materialInfo = null;

                                if (!countMaterialInfos.ContainsKey(materialModel))
                                {
                                    // The first item itself becomes the merged entry. Its Area and
                                    // Volume are overwritten with sums that include its own
                                    // values, and its thickness is set to 0.
                                    materialInfo = items.First();
                                    countMaterialInfos.Add(materialModel, materialInfo);
                                    materialInfo.Area = items.Sum(m => m.Area);
                                    materialInfo.Volume = items.Sum(m => m.Volume);
                                    materialInfo.Thikness = 0;
                                    materialInfos.Add(materialInfo);
                                    materialInfo.Quantity = items.Count();
                                }
                                else
                                {
                                    materialInfo = countMaterialInfos[materialModel];
                                    materialInfo.Area += items.Sum(m => m.Area);
                                    materialInfo.Volume += items.Sum(m => m.Volume);
                                    materialInfo.Quantity += items.Count();
                                }
                            }
                            else
                            {
                                // Other units keep every item separately, so the thickness range
                                // below covers each one.
                                materialInfos.AddRange(items);
                            }
                        }
                    }
                }
            }

            // Min and Max need at least one collected info. For count-unit models, the merged
            // entry's thickness of 0 makes both values 0.
            materialModel.ThicknessMin = materialInfos.Min(m => m.Thikness);
            materialModel.ThicknessMax = materialInfos.Max(m => m.Thikness);
            materialModel.Area = materialInfos.Sum(m => m.Area);
            materialModel.Volume = materialInfos.Sum(m => m.Volume);
            if (materialModel.Unit == SeltaDex.Enumerations.Units.count)
            {
                // Quantity is summed only for count units; otherwise CountQuantity keeps its
                // earlier value.
                materialModel.CountQuantity = materialInfos.Sum(m => m.Quantity);
            }
        }

        /// <summary>
        /// Returns false as soon as one element using this material fails the test. Without a
        /// compound structure, it fails when it holds no volume of the material; with one, it fails
        /// when a layer of the material has zero or negative width. Returns true when every element
        /// passes or none uses the material. Elements come from the host and the cached link tree,
        /// not from materialModel.Elements.
        /// </summary>
        public bool HasThickness(MaterialModel materialModel, Document document)
        {
            // Instance is this same object, so the cached link tree is reused here.
            var linkDoc = Instance.GetDocuments(document);
            var elements = DocumentHelper.GetElemets(document, linkDoc, materialModel.Category.BuiltInCategory, materialModel.Id);

            foreach (var element in elements.ToList())
            {
                var materialIds = element.GetMaterialIds(false);

                foreach (ElementId materialId in materialIds)
                {
                    if (materialId.IntegerValue == materialModel.Id)
                    {
                        Material revitMaterial = DocumentHelper.GetMaterial(element.Document, materialId);

                        if (revitMaterial != null)
                        {
                            var compoundStructure = MaterialUtils.GetCompoundStructure(element);

                            if (compoundStructure == null)
                            {
                                if (element.GetMaterialVolume(revitMaterial.Id) <= 0)
                                {
                                    return false;
                                }
                            }
                            else
                            {
                                // Only layers made of this material are checked; an element with
                                // no such layer passes.
                                var layers = compoundStructure.GetLayers().Where(l => l.MaterialId.IntegerValue == revitMaterial.Id.IntegerValue).ToList();

                                if (layers.Any(l => l.Width <= 0))
                                {
                                    return false;
                                }
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Gets the linked documents.
        /// </summary>
        /// <param name="document">The current document.</param>
        /// <returns>The linked documents.</returns>
        public SeltaDex.LinkDocument GetDocuments(Document document)
        {
            // The cached tree is returned unchanged; only Clear forces a rebuild.
            if (linkDocument != null)
            {
                return linkDocument;
            }

            // The root node stands for the host document and is always marked loaded.
            linkDocument = new SeltaDex.LinkDocument(document.Title, true);

            foreach (RevitLinkInstance link in DocumentHelper.GetLinkDocuments(document).ToList())
            {
                ElementId revitLinkTypeId = link.GetTypeId();
                RevitLinkType linkType = document.GetElement(revitLinkTypeId) as RevitLinkType;

                // Only link types without a parent become direct children; nested types are
                // attached below their parent by GetChilds. The Any check keeps a type placed
                // several times from being added twice, so two instances of one link type yield
                // one node.
                if (linkType != null && linkType.GetParentId() == ElementId.InvalidElementId && !linkDocument.LinkedDocuments.Any(d => d.RevitLinkType.IntegerValue == revitLinkTypeId.IntegerValue))
                {
                    // Each node records whether its link type is loaded at the moment the tree is
                    // built.
                    SeltaDex.LinkDocument childDocument = new SeltaDex.LinkDocument(linkType.Name, RevitLinkType.IsLoaded(document, revitLinkTypeId));
                    childDocument.RevitLinkType = revitLinkTypeId;
                    linkDocument.LinkedDocuments.Add(childDocument);
                    this.GetChilds(document, linkType.GetChildIds(), childDocument);
                }
            }

            return linkDocument;
        }

        /// <summary>
        /// Writes each model's results as shared multiline parameters on the element types of its
        /// elements, using one transaction per type. Meanwhile the progress bar moves from 0
        /// towards 100.
        /// </summary>
        public void Save(IEnumerable<SeltaDex.Models.MaterialModel> materialModels, IEnumerable<SeltaDex.Record> result, Document document)
        {
            MainDialog.ProgressModel.Value = 0;
            // Each material gets an equal share of 100 progress points, split again over its
            // types. Example: 4 materials get 25 points each, and a material with 5 types advances
            // 5 points per type.
            double percent = 100d / materialModels.Count();
            double currentStep = 0;

            // The shared parameters are bound to every category that accepts bound parameters, not
            // only to the categories of the given models.
            CategorySet changedCategories = document.Application.Create.NewCategorySet();

            foreach (Category category in document.Settings.Categories)
            {
                if (category.AllowsBoundParameters)
                {
                    changedCategories.Insert(category);
                }
            }

            ParametersUtils.AddSharedProjectParameters(document, this.parametersCompound.Values, changedCategories);

            var processedElements = new List<ElementId>();
            foreach (var materialModel in materialModels)
            {
                var record = result.FirstOrDefault(r => r.MaterialId == materialModel.Id && r.BuiltInCategory == (int)materialModel.Category.BuiltInCategory);
                List<Element> elements = materialModel.Elements;
                // Values go on element types, so elements sharing a type are written once per
                // material.
                IEnumerable<ElementId> ids = elements.Select(t => t.GetTypeId()).Distinct();

                double count = percent / ids.Count();

                // When the host has no element with this id, the model's own stored name is used
                // instead.
                var materialElement = document.GetElement(new ElementId(materialModel.Id));

                string materialName = materialElement == null ? materialModel.Name : materialElement.Name;

                foreach (var id in ids)
                {
                    currentStep += count;
                    MainDialog.ProgressModel.Value = (int)currentStep;

                    try
                    {
                        // A transaction is started only when the document is not already
                        // modifiable, so the method can run inside a caller's open transaction. In
                        // that case the status checks below leave the outer transaction alone.
                        using (Transaction t = new Transaction(document, "Set parameter"))
                        {
                            if (!document.IsModifiable)
                            {
                                t.Start();
                            }

                            // True the first time a type id is written in this call, false when a
                            // later material writes to the same type again.
                            bool newProject = !processedElements.Contains(id);
                            try
                            {
                                // Every value is passed with materialName; ApplyParameters later
                                // reads these parameters back as entries keyed by material name.
                                ParametersUtils.AddParameterMultiLineValue(document, id, this.parametersCompound[ADDITIONAL_SPECIFICATION], materialName, materialModel.SpecificationKey, newProject);
                                ParametersUtils.AddParameterMultiLineValue(document, id, this.parametersCompound[SPECIFICATION_VALUE], materialName, materialModel.SpecificationValue.ToString(), newProject);
                                ParametersUtils.AddParameterMultiLineValue(document, id, this.parametersCompound[SOLIDITY], materialName, materialModel.Solidity.ToString(), newProject);
                                ParametersUtils.AddParameterMultiLineValue(document, id, this.parametersCompound[UNIT_COST], materialName, materialModel.UnitCost.ToString(), newProject);
                                ParametersUtils.AddParameterMultiLineValue(document, id, this.parametersCompound[SERVICE_LIFE], materialName, materialModel.ServiceLife.ToString(), newProject);
                                ParametersUtils.AddParameterMultiLineValue(document, id, this.parametersCompound[OCLID], materialName, materialModel.ResourceId, newProject);
                                ParametersUtils.AddParameterMultiLineValue(document, id, this.parametersCompound[MAPPING], materialName, materialModel.MappedMaterial, newProject);
                                // The unit is stored as its numeric byte value, the form
                                // ApplyParameters checks with Enum.IsDefined.
                                ParametersUtils.AddParameterMultiLineValue(document, id, this.parametersCompound[UNITS], materialName, ((byte)materialModel.Unit).ToString(), newProject);

                                // The record is matched on material id and built-in category.
                                // Without a match, neither the mapping link nor the CO2e value is
                                // written.
                                if (record != null)
                                {
                                    // The link parameter is written only when the record has a
                                    // non-empty Link, passed as the resourceInternalId query
                                    // argument.
                                    if (!string.IsNullOrEmpty(record.Link))
                                    {
                                        NameValueCollection collection = new NameValueCollection();
                                        collection.Add("resourceInternalId", record.Link);
                                        ParametersUtils.AddParameterMultiLineValue(document, id, this.parametersCompound[MAPPING_URL], materialName, "https://www.360optimi.com/app/sec/util/sourceListingExternal" + HttpTask.ToQueryString(collection), newProject);
                                    }

                                    // If the record has no property with exactly this name, null
                                    // is passed as the value.
                                    ParametersUtils.AddParameterMultiLineValue(document, id, this.parametersCompound[TONS_CO2E], materialName, record.Properties.FirstOrDefault(p => p.Name == "tons CO₂e")?.Value.ToString(), newProject);
                                }

                                // A type is remembered only after all its values were written
                                // without an exception.
                                processedElements.Add(id);
                            }
                            catch
                            {
                                // On failure, a transaction started here is rolled back, so the
                                // Commit check below finds it no longer started.
                                if (t.GetStatus() == TransactionStatus.Started)
                                {
                                    t.RollBack();
                                }
                            }

                            if (t.GetStatus() == TransactionStatus.Started)
                            {
                                t.Commit();
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Collects the categories.
        /// </summary>
        /// <param name="document">The current document.</param>
        /// <param name="linkDocument">The link document.</param>
        /// <returns>The collected categories</returns>
        public ICollection<Category> CollectCategories(Document document, SeltaDex.LinkDocument linkDocument, ElementId phaseId)
        {
            // Where is deferred, so this filter runs again for each category tested below, while
            // GetElements itself runs once here. Only elements with a category and at least one
            // non-paint material count.
            var allelements = this.GetElements(document, linkDocument, phaseId).Where(element => element.Category != null && element.GetMaterialIds(false).Any());

            double count = MainDialog.ProgressModel.Value;
            // This step adds 40 progress points spread evenly over the categories, starting from
            // the current value. Example: with 200 categories each adds 0.2, and the integer cast
            // shows the running total in whole steps.
            double percent = 40d / document.Settings.Categories.Size;

            List<Category> categories = new List<Category>();

            foreach (Category category in document.Settings.Categories)
            {
                count += percent;
                MainDialog.ProgressModel.Value = (int)count;

                // A category is kept when it reports material quantities and at least one
                // collected element, host or linked, has its id.
                if (category.HasMaterialQuantities)
                {
                    if (allelements.Any(element => category.Id.IntegerValue == element.Category.Id.IntegerValue))
                    {
                        categories.Add(category);
                    }
                }
            }

            return categories;
        }

        /// <summary>
        /// Collects the materials.
        /// </summary>
        /// <param name="document">The current document.</param>
        /// <param name="linkDocument">The link document.</param>
        /// <param name="category">The selected category.</param>
        /// <returns>The collected materials.</returns>
        public ICollection<MaterialModel> CollectMaterials(Document document, SeltaDex.LinkDocument linkDocument, CategoryModel category, ElementId phaseId)
        {
            // Elements match when their category id equals the requested built-in category's
            // integer value.
            var elements = this.GetElements(document, linkDocument, phaseId).Where(element => element.Category != null && (int)category.BuiltInCategory == element.Category.Id.IntegerValue);

            List<MaterialModel> materials = new List<MaterialModel>();
            foreach (var element in elements.ToList())
            {
                // Every instance and type parameter name seen is registered with the settings
                // manager, tagged by its source, as are the material's own parameter names below.
                foreach (var parameter in ParametersUtils.GetInstanceParametersNames(element))
                {
                    PropertiesSettingsManager.AddProperty(parameter, ParameterTypes.Element);
                }

                foreach (var parameter in ParametersUtils.GetTypeParametersNames(element))
                {
                    PropertiesSettingsManager.AddProperty(parameter, ParameterTypes.ElementType);
                }

                var materialIds = element.GetMaterialIds(false);

                foreach (ElementId id in materialIds)
                {
                   // Elements from linked documents carry ids from their own document, so the
                   // material is looked up there first. When that fails, each loaded link is
                   // searched and the first link holding a material with that id is used.
                   Material material = element.Document.GetElement(id) as Material;

                    if (material == null)
                    {
                        // This fallback searches every placed link with a loaded document, not
                        // only those marked for calculation.
                        FilteredElementCollector links = new FilteredElementCollector(document);
                        var documents = links.OfCategory(BuiltInCategory.OST_RvtLinks);

                        foreach (var item in documents.OfType<RevitLinkInstance>().Where(l => l.GetLinkDocument() != null))
                        {
                            material = item.GetLinkDocument().GetElement(id) as Material;

                            if (material != null)
                            {
                                break;
                            }
                        }
                    }

                    if (material != null)
                    {
                        foreach (var parameter in ParametersUtils.GetInstanceParametersNames(material))
                        {
                            PropertiesSettingsManager.AddProperty(parameter, ParameterTypes.Material);
                        }

                        // An element using several materials joins several models. Each match adds
                        // it to its model and raises CountAll and Count by one.
                        var materialModel = ApplyParameters(document, category, materials, element, id, material);
                        materialModel.Elements.Add(element);
                        materialModel.CountAll++;
                        materialModel.Count++;
                    }
                }
            }

            // Two fixed property names are registered after all parameter names from the elements.
            PropertiesSettingsManager.AddProperty("Family Name", ParameterTypes.None);
            PropertiesSettingsManager.AddProperty("Type", ParameterTypes.None);

            return materials;
        }

        /// <summary>
        /// Lists only phases in which at least one non-type element of the host is new or existing;
        /// any other phase is left out. Linked documents are not examined.
        /// </summary>
        public ICollection<PhaseModel> GetDocumentPhases(Document document)
        {
            ICollection<PhaseModel> phases = new List<PhaseModel>();

            foreach (Phase phase in document.Phases)
            {
                var collector = new FilteredElementCollector(document);

                ElementPhaseStatusFilter filter = new ElementPhaseStatusFilter(phase.Id, new List<ElementOnPhaseStatus>() { ElementOnPhaseStatus.New, ElementOnPhaseStatus.Existing });

                var result = collector.WhereElementIsNotElementType().WherePasses(filter).ToElements().ToList();

                if (result != null && result.Any())
                {
                    // The phase id is kept as an integer for PhaseModel.
                    phases.Add(new PhaseModel(phase.Name, phase.Id.IntegerValue));
                }
            }

            return phases;
        }

        /// <summary>
        /// Finds or creates the model for this element's material. Models match on material id and
        /// name, EPD number, resource id, mapping and thickness validity, so one material splits
        /// into several models when its elements carry different stored values or only some have
        /// valid thickness. Stored values are looked up by material name, matching how Save writes
        /// them.
        /// </summary>
        private MaterialModel ApplyParameters(Document document, CategoryModel category, List<MaterialModel> materials, Element element, ElementId id, Material material)
        {
            MaterialModel materialModel = null;

            var hasValidThickness = this.HasValidThickness(element, material);
            var key = material.Name;

            // Each call reads all nine stored parameters from the element and parses each into a
            // dictionary keyed by material name.
            var oclIds = this.GetParametersValue(element, OCLID);
            var epds = this.GetParametersValue(element, EPD_NUMBER);
            var mappings = this.GetParametersValue(element, MAPPING);
            var specs = this.GetParametersValue(element, ADDITIONAL_SPECIFICATION);
            var specValues = this.GetParametersValue(element, SPECIFICATION_VALUE);
            var solidites = this.GetParametersValue(element, SOLIDITY);
            var unitCosts = this.GetParametersValue(element, UNIT_COST);
            var serviceLives = this.GetParametersValue(element, SERVICE_LIFE);
            var units = this.GetParametersValue(element, UNITS);

            // Missing entries leave these three as empty strings, so they compare equal to models
            // created without stored values.
            string resourceId = string.Empty;
            string epdNumber = string.Empty;
            string mappedName = string.Empty;

            if (mappings.ContainsKey(key))
            {
                mappedName = mappings[key]?.ToString();
            }

            if (epds.ContainsKey(key))
            {
                epdNumber = epds[key]?.ToString();
            }

            if (oclIds.ContainsKey(key))
            {
                resourceId = oclIds[key]?.ToString();
            }

            // An existing model is reused only when id, name, the three stored identifiers and
            // thickness validity all match.
            materialModel = materials.FirstOrDefault(m => m.Id == id.IntegerValue && m.Name == material.Name && m.EPDNumber == epdNumber && m.ResourceId == resourceId && m.MappedMaterial == mappedName && m.HasValidThickness == hasValidThickness);

            if (materialModel == null)
            {
                materialModel = new MaterialModel(document);
                materialModel.Category = category;
                materialModel.Name = material.Name;
                materialModel.Id = material.Id.IntegerValue;
                // The category's unit is the default; a valid stored unit below replaces it.
                materialModel.Unit = category.Unit;

                if (specs.ContainsKey(key) && specs[key] != null)
                {
                    materialModel.SpecificationKey = specs[key].ToString();
                }

                if (specValues.ContainsKey(key) && specValues[key] != null)
                {
                    double specValue = Convert.ToDouble(specValues[key]);

                    // A stored value of 0 is ignored, and the model keeps its default
                    // specification value.
                    if (specValue != 0)
                    {
                        materialModel.SpecificationValue = specValue;
                    }
                }

                if (solidites.ContainsKey(key) && solidites[key] != null)
                {
                    materialModel.Solidity = Convert.ToDouble(solidites[key]);
                }

                if (unitCosts.ContainsKey(key) && unitCosts[key] != null)
                {
                    materialModel.UnitCost = Convert.ToDouble(unitCosts[key]);
                }

                if (serviceLives.ContainsKey(key) && serviceLives[key] != null)
                {
                    materialModel.ServiceLife = Convert.ToDouble(serviceLives[key]);
                }

                materialModel.ResourceId = resourceId;
                materialModel.MappedMaterial = mappedName;
                materialModel.EPDNumber = epdNumber;

                if (units.ContainsKey(key) && units[key] != null)
                {
                    byte unit = Convert.ToByte(units[key]);

                    // A stored number that is not a member of Units is ignored, leaving the
                    // category unit.
                    if (Enum.IsDefined(typeof(SeltaDex.Enumerations.Units), unit))
                    {
                        materialModel.Unit = (SeltaDex.Enumerations.Units)unit;
                    }
                }

                materialModel.HasValidThickness = hasValidThickness;
                materials.Add(materialModel);
            }

            // Counted for every element, whether the model was found or just created.
            if (hasValidThickness)
            {
                materialModel.CountWithValidThickness++;
                materialModel.ElementsHasThickness.Add(element);
            }

            return materialModel;
        }

        /// <summary>
        /// Parses one stored multiline parameter into name-value pairs. Lines are split by
        /// Constants.ENTER and each line by Constants.COLON, with empty pieces dropped; only lines
        /// giving exactly two pieces are kept. Example: a line holding Brick, the separator and 12
        /// gives Brick mapped to "12". A later Brick line is ignored because the first entry wins,
        /// and a line ending in the separator yields one piece and is dropped.
        /// </summary>
        private Dictionary<string, object> GetParametersValue(Element element, string parameterName)
        {
            string value = ParametersUtils.GetParameterValue(element, this.parametersCompound[parameterName], false)?.ToString();
            Dictionary<string, object> values = new Dictionary<string, object>();

            // A missing or empty parameter gives an empty dictionary, so every ContainsKey check
            // in the caller fails.
            if (string.IsNullOrEmpty(value))
            {
                return new Dictionary<string, object>();
            }

            foreach (var line in value.Split(new string[] { Constants.ENTER }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = line.Split(new string[] { Constants.COLON }, StringSplitOptions.RemoveEmptyEntries);

                if (parts.Count() == 2)
                {
                    if (parts[0] != null)
                    {
                        if (!values.ContainsKey(parts[0]))
                        {
                            values.Add(parts[0], parts[1]);
                        }
                    }
                }
            }

            return values;
        }

        public void RefreshMaterials()
        {
            // When the connection check fails, nothing is downloaded and a message is shown
            // instead.
            if (InternetConnection.ConnectMain())
            {
                System.Net.HttpStatusCode state;
                // The target folder is created first so File.Create below finds its directory.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Constants.FILE_PATH_RESOURCE_DUMP));

                using (var stream = HttpTask.GetFileHttpTask("materials_url", out state))
                {
                    // An Unauthorized reply ends the method at once, so the second file is not
                    // fetched either.
                    if (state == System.Net.HttpStatusCode.Unauthorized)
                    {
                        return;
                    }

                    // A null stream leaves any earlier file in place; otherwise File.Create
                    // replaces it completely.
                    if (stream != null)
                    {
                        using (var fileStream = System.IO.File.Create(Constants.FILE_PATH_RESOURCE_DUMP))
                        {
                            stream.CopyTo(fileStream);
                        }
                    }
                }

                // The rules file later read by LoadSpecialRules is refreshed the same way.
                using (var stream = HttpTask.GetFileHttpTask("special_rules_url", out state))
                {
                    if (state == System.Net.HttpStatusCode.Unauthorized)
                    {
                        return;
                    }

                    if (stream != null)
                    {
                        using (var fileStream = System.IO.File.Create(Constants.FILE_PATH_SPECIAL_RULES))
                        {
                            stream.CopyTo(fileStream);
                        }
                    }
                }
            }
            else
            {
                Autodesk.Revit.UI.TaskDialog.Show("SeltaDex", Properties.Resources.mssgNoInternateConnection);
            }
        }

        public bool IsAuthorized()
        {
            User user = new User();
            user.Load();

            // A login counts only when a token is stored and its expiry lies after the current
            // local time.
            return !string.IsNullOrEmpty(user.Token) && user.ExpiredDateTime > System.DateTime.Now;
        }

        /// <summary>
        /// Returns host elements, limited to a phase when one is given, followed by every non-type
        /// element of each placed link chosen in the tree.
        /// </summary>
        private List<Element> GetElements(Document document, SeltaDex.LinkDocument linkDocument, ElementId phaseId)
        {
            FilteredElementCollector collection = new FilteredElementCollector(document);

            List<Element> result = null;

            // The phase filter applies to host elements only; linked elements are taken whatever
            // their phase.
            if (!phaseId.Equals(ElementId.InvalidElementId))
            {
                ElementPhaseStatusFilter filter = new ElementPhaseStatusFilter(phaseId, new List<ElementOnPhaseStatus>() { ElementOnPhaseStatus.New, ElementOnPhaseStatus.Existing });

                result = collection.WhereElementIsNotElementType().WherePasses(filter).ToElements().ToList();
            }
            else
            {
                result = collection.WhereElementIsNotElementType().ToElements().ToList();
            }

            // Only link instances whose type is in the tree and marked UseInCalculations are read.
            // Each placed instance adds its document's elements, so a link placed twice
            // contributes them twice. The Revit API is single-threaded, so the links are read one
            // after another on this thread.
            foreach (RevitLinkInstance item in this.GetLinkDocuments(document).Where(d => linkDocument.ChildsList().Any(l => l.UseInCalculations && l.RevitLinkType.IntegerValue == d.GetTypeId().IntegerValue)))
            {
                Document revitDoc = item.GetLinkDocument();

                // Instances whose link is not loaded have no document and are skipped.
                if (revitDoc == null)
                {
                    continue;
                }

                var linkCollection = new FilteredElementCollector(revitDoc);
                var linkElements = linkCollection.WhereElementIsNotElementType().ToElements();

                result.AddRange(linkElements);
            }

            return result;
        }

        /// <summary>
        /// Returns every link instance placed in the host, including several of the same type.
        /// </summary>
        private IEnumerable<RevitLinkInstance> GetLinkDocuments(Document document)
        {
            FilteredElementCollector links = new FilteredElementCollector(document);
            return links.OfCategory(BuiltInCategory.OST_RvtLinks).OfClass(typeof(RevitLinkInstance)).ToElements().OfType<RevitLinkInstance>();
        }

        /// <summary>
        /// Adds a node for each nested link type and recurses into that type's children, so the
        /// tree is built depth-first below each top-level link.
        /// </summary>
        private void GetChilds(Document document, ICollection<ElementId> typeIds, SeltaDex.LinkDocument parent)
        {
            foreach (ElementId revitLinkTypeId in typeIds)
            {
                RevitLinkType linkType = document.GetElement(revitLinkTypeId) as RevitLinkType;
                SeltaDex.LinkDocument childDocument = new SeltaDex.LinkDocument(linkType.Name, RevitLinkType.IsLoaded(document, revitLinkTypeId));
                parent.LinkedDocuments.Add(childDocument);
                childDocument.RevitLinkType = revitLinkTypeId;
                this.GetChilds(document, linkType.GetChildIds(), childDocument);
            }
        }

        /// <summary>
        /// Isolation is offered only when the document is still valid and has an active view whose
        /// temporary view properties mode can be enabled.
        /// </summary>
        public bool CanIsolate(Document document)
        {
            if (!document.IsValidObject || document.ActiveView == null)
            {
                return false;
            }

            return document.ActiveView.CanEnableTemporaryViewPropertiesMode();
        }

        /// <summary>
        /// Applies the HasThickness test to a single element. Without a compound structure, the
        /// element must hold a positive volume of the material; with one, every layer made of the
        /// material must have positive width. Example: layers of this material with widths 0.1 and
        /// 0 fail, while a structure with no layer of it passes.
        /// </summary>
        private bool HasValidThickness(Element element, Material material)
        {
            var compoundStructure = MaterialUtils.GetCompoundStructure(element);

            if (compoundStructure == null)
            {
                if (element.GetMaterialVolume(material.Id) <= 0)
                {
                    return false;
                }
            }
            else
            {
                var layers = compoundStructure.GetLayers().Where(l => l.MaterialId.IntegerValue == material.Id.IntegerValue).ToList();

                if (layers.Any(l => l.Width <= 0))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Builds rules from the downloaded rules file. It falls back to the default file when the
        /// download is missing, empty or cannot be parsed, and to an empty list when that fails as
        /// well.
        /// </summary>
        public List<AdditionalRule> LoadSpecialRules(bool hasThickness)
        {
            string json = string.Empty;
            AdditionalSpecification[] arrayRule = null;
            var rules = new List<AdditionalRule>();

            if (System.IO.File.Exists(Constants.FILE_PATH_SPECIAL_RULES))
            {
                json = System.IO.File.ReadAllText(Constants.FILE_PATH_SPECIAL_RULES);

                // A parse error is swallowed, leaving arrayRule null so the default file is tried
                // next.
                try
                {
                    arrayRule = JsonConvert.DeserializeObject<AdditionalSpecification[]>(json);
                }
                catch
                {
                }
            }

            if (string.IsNullOrEmpty(json) || arrayRule == null)
            {
                try
                {
                    json = System.IO.File.ReadAllText(Constants.FILE_PATH_DEFAULT_SPECIAL_RULES);
                    arrayRule = JsonConvert.DeserializeObject<AdditionalSpecification[]>(json);
                }
                catch
                {
                    arrayRule = new AdditionalSpecification[0];
                }
            }

            foreach (var rule in arrayRule)
            {
                var addRule = new AdditionalRule()
                {
                    Max = rule.Max,
                    Min = rule.Min
                };

                // Only rules of type volumeFraction get an enabled value.
                if (rule.Type == "volumeFraction")
                {
                    addRule.IsValueEnabled = true;
                }

                // m3 maps to volume and m2 to area; any other quantity type keeps the
                // AdditionalRule default.
                if (rule.RequiredQuantityType == "m3")
                {
                    addRule.RequiredQuantityType = SeltaDex.Enumerations.Units.volume;
                }
                else if (rule.RequiredQuantityType == "m2")
                {
                    addRule.RequiredQuantityType = SeltaDex.Enumerations.Units.area;
                }

                addRule.Name = rule.Name;
                addRule.Unit = rule.Unit;
                rules.Add(addRule);
            }

            return rules;
        }
    }
}
